/*
 * Reads a JSON design description from the application's Assets folder and maps it into immutable
 * records: a contract holding a viewport and a flat list of nodes, each with geometry, fills, text
 * and font settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace FreeVoice.Windows;
public sealed record DesignContract(
    string FileKey,
    string NodeId,
    Viewport Viewport,
    string Units,
    List<DesignNode> Nodes)
{
    public static DesignContract Load(string asset)
    {
        // Resolves against the executable's folder, not the working directory; a missing file
        // makes ReadAllText throw.
        var path = Path.Combine(AppContext.BaseDirectory, "Assets", asset);
        var json = File.ReadAllText(path);
        // Case-insensitive matching lets camelCase JSON keys bind to the PascalCase record
        // parameters.
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        return JsonSerializer.Deserialize<DesignContract>(json, options);
    }
}

public sealed record Viewport(double W, double H);

public sealed record DesignNode(
    string Id,
    string Parent,
    string Type,
    string Name,
    double X,
    double Y,
    double W,
    double H,
    List<DesignFill> Fills,
    double Radius,
    string Text,
    DesignFont Font,
    double? Size,
    DesignLine Line,
    string Align);

public sealed record DesignFill(string Color, double Opacity);

public sealed record DesignFont(string Family, string Style);

public sealed record DesignLine(string Unit, double? Value);
