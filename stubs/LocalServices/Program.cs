// Stand-in for the servers the app reaches outside itself: the local llama-server (OpenAI-style chat
// completions whose reply is built from the prompt), the battle voice server (a WAV whose length follows
// the text) and the download hosts of the GGUF model, llama.cpp and the voice pack (files served from a
// folder with Range). It listens on 127.0.0.1 only; the port comes from --urls, the folder from --files.
using KantaiCommsRoom.LocalServices;

var app = LocalServicesApp.Build(args);
app.Run();
