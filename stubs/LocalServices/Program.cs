// Stand-in for the servers the app reaches outside itself: the local llama-server (OpenAI-style chat
// completions whose reply is built from the prompt), the battle voice server (a WAV whose length follows
// the text), the download hosts of the GGUF model, llama.cpp and the voice pack (files served from a
// folder with Range), the master-data server (a folder's set list and .dat files) and the anonymous
// statistics server (accepted events appended to a file). It listens on 127.0.0.1 only; the port comes
// from --urls, the folders from --files and --master, the events file from --statistics-events.
using KantaiCommsRoom.LocalServices;

var app = LocalServicesApp.Build(args);
app.Run();
