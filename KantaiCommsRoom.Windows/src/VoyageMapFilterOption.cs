/*
 * Builds the voyage map filter choices: rows with positive area and map numbers and non-blank map
 * text are grouped by that pair. The most recently observed row of each group is kept, and the
 * kept rows are sorted by area, then map number. Optional resolvers add area and map names, and an
 * "all" entry with zero ids goes first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Runtime.CompilerServices;
using Microsoft.Win32;

namespace KantaiCommsRoom.Windows;

/// <summary>出撃記録の海域・マップフィルターの選択肢。</summary>
public sealed record VoyageMapFilterOption(string Value, string DisplayText, string AreaName, int AreaId, int MapInfoNo)
{
    /// <summary>
    /// Returns a new list on each call. With no usable rows, the list holds only the "all" entry.
    /// </summary>
    public static IReadOnlyList<VoyageMapFilterOption> Create(
        IEnumerable<VoyageJournalRowViewModel> rows,
        Func<int, string>? areaNameResolver = null,
        Func<int, int, string>? mapNameResolver = null)
    {
        // 同じ海域・マップ番号は最新の記録を1件だけ選択肢に出す。
        var result = rows
            .Where(row => row.Voyage.MapAreaId > 0 && row.Voyage.MapInfoNo > 0 && !string.IsNullOrWhiteSpace(row.MapText))
            .GroupBy(row => new { row.Voyage.MapAreaId, row.Voyage.MapInfoNo })
            .Select(group => group.OrderByDescending(row => row.ObservedAt).First())
            .OrderBy(row => row.Voyage.MapAreaId)
            .ThenBy(row => row.Voyage.MapInfoNo)
            .Select(row =>
            {
                var areaId = row.Voyage.MapAreaId;
                var mapInfoNo = row.Voyage.MapInfoNo;
                // Either resolver may be null or return blank text; then area 3 is labelled "海域
                // 3", and the display text is the bare map text.
                var areaName = areaNameResolver?.Invoke(areaId);
                var mapName = mapNameResolver?.Invoke(areaId, mapInfoNo);
                return new VoyageMapFilterOption(
                    // 選択肢の値はマップ表記をそのまま使う。
                    row.MapText,
                    // 地名が得られればマップ表記に添え、得られなければマップ表記だけにする。
                    string.IsNullOrWhiteSpace(mapName) ? row.MapText : $"{mapName} ({row.MapText})",
                    string.IsNullOrWhiteSpace(areaName) ? $"海域 {areaId}" : areaName,
                    areaId,
                    mapInfoNo);
            })
            .ToList();

        // 先頭に全件を表す既定の選択肢を置く。
        result.Insert(0, new VoyageMapFilterOption(
            "すべて",
            "すべて",
            string.Empty,
            0,
            0));
        return result;
    }
}
