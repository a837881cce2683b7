/*
 * Builds a model runtime that, during preparation, generates a 192-size mountain height field,
 * loads UI texts and reports progress plus a summary log line. The view is a ContourPage built
 * from those texts, loading them on demand if preparation has not filled them. Disposal releases
 * the page and drops the other references.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Avalonia.Controls;
using GC.ModelSdk;

namespace GC.ContourMap;

public sealed class ContourMapFactory : IModelFactory
{
    public int ApiVersion => 1;
    public IModelRuntime Create() => new ContourMapRuntime();
}

public sealed class ContourMapRuntime : IModelRuntime, IDisposable
{
    private TerrainField? _field;
    private Dictionary<string, string>? _texts;
    private ContourPage? _page;

    public void Prepare(IModelContext context)
    {
        context.ReportProgress(0.15, "生成地形高度场");
        _field = new TerrainField(TerrainKind.Mountain, 192);

        context.ReportProgress(0.70, "提取等高线");

        _texts = LoadTexts(context.DataDirectory, context.Language);

        context.ReportProgress(0.92, "准备界面");
        context.Log($"[contour-map] 地形 {_field.Size}×{_field.Size}，" +
                    $"海拔 {_field.MinHeight:0}~{_field.MaxHeight:0} m，等高距 {_field.EffectiveInterval:0} m");
    }

    public Control CreateView(IModelContext context)
    {
        // Covers a view requested before Prepare has loaded the texts.
        _texts ??= LoadTexts(context.DataDirectory, context.Language);
        _page = new ContourPage(_texts);
        return _page.Build();
    }

    public void Dispose()
    {
        _page?.Dispose();
        _page = null;
        _field = null;
        _texts = null;
        System.GC.SuppressFinalize(this);
    }

    private static Dictionary<string, string> LoadTexts(string dataDir, string language)
    {
        // Built-in Chinese defaults come first; English defaults overwrite them only for languages
        // starting with "en", so keys missing from the English set keep Chinese text.
        var isEn = language.StartsWith("en", StringComparison.OrdinalIgnoreCase);
        var map = new Dictionary<string, string>(DefaultTexts.Zh);
        if (isEn) foreach (var kv in DefaultTexts.En) map[kv.Key] = kv.Value;

        var candidates = new List<string>();
        if (!string.IsNullOrWhiteSpace(language)) candidates.Add(language);
        // For "en-US" the candidates are i18n/en-US.json, then i18n/en.json; an empty language
        // tries only zh-CN.json.
        candidates.Add(isEn ? "en" : "zh-CN");
        foreach (var lang in candidates)
        {
            var path = Path.Combine(dataDir, "i18n", lang + ".json");
            if (!File.Exists(path)) continue;
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(path));
                // A non-object root falls through to the next candidate instead of stopping the
                // search.
                if (doc.RootElement.ValueKind != JsonValueKind.Object) continue;
                foreach (var prop in doc.RootElement.EnumerateObject())
                {
                    if (prop.Value.ValueKind != JsonValueKind.String) continue;
                    var text = prop.Value.GetString();
                    if (!string.IsNullOrWhiteSpace(text)) map[prop.Name] = text!;
                }
                // The first file read successfully ends the search, so later candidates never
                // overlay it.
                break;
            }
            catch
            {
                // 读不了外部文本就用内置默认值
            }
        }
        return map;
    }
}
