/*
 * Builds minimal 3MF packages for tests: a zip in a fresh temp folder holding one model entry, by
 * default a box 40 × 30 × 5 mm as a triangle mesh. Callers can pass another entry name or content
 * to produce unusual or broken packages.
 */
using System.IO.Compression;

namespace GarraVel.Client.Tests;

/// <summary>
/// Kleine 3MF-Dateien für die Tests: ein Zip mit 3D/3dmodel.model, das einen Quader als Mesh enthält.
/// </summary>
internal static class ThreeMfTestFile
{
    /// <summary>
    /// Eight corner vertices and two triangles per face give 12 triangles over six faces, spanning
    /// x 0–40, y 0–30 and z 0–5 in millimetres.
    /// </summary>
    public const string CubeModel = """
        <?xml version="1.0" encoding="UTF-8"?>
        <model unit="millimeter" xmlns="http://schemas.microsoft.com/3dmanufacturing/core/2015/02">
          <resources>
            <object id="1" type="model">
              <mesh>
                <vertices>
                  <vertex x="0" y="0" z="0" /><vertex x="40" y="0" z="0" /><vertex x="0" y="30" z="0" /><vertex x="40" y="30" z="0" />
                  <vertex x="0" y="0" z="5" /><vertex x="40" y="0" z="5" /><vertex x="0" y="30" z="5" /><vertex x="40" y="30" z="5" />
                </vertices>
                <triangles>
                  <triangle v1="0" v2="2" v3="1" /><triangle v1="1" v2="2" v3="3" /><triangle v1="4" v2="5" v3="6" /><triangle v1="5" v2="7" v3="6" />
                  <triangle v1="0" v2="1" v3="4" /><triangle v1="1" v2="5" v3="4" /><triangle v1="2" v2="6" v3="3" /><triangle v1="3" v2="6" v3="7" />
                  <triangle v1="0" v2="4" v3="2" /><triangle v1="2" v2="4" v3="6" /><triangle v1="1" v2="3" v3="5" /><triangle v1="3" v2="7" v3="5" />
                </triangles>
              </mesh>
            </object>
          </resources>
          <build><item objectid="1" /></build>
        </model>
        """;

    public static string Create(string entryName = "3D/3dmodel.model", string content = CubeModel)
    {
        // A new GUID folder per call lets every package carry the same name teil.3mf without
        // collisions; nothing here deletes these folders.
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "GarraVelTests", Guid.NewGuid().ToString("N"))).FullName;
        var path = Path.Combine(folder, "teil.3mf");
        // The using declarations dispose in reverse order, writer before archive, so the entry is
        // flushed before the zip is finalised when the method returns.
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        using var writer = new StreamWriter(archive.CreateEntry(entryName).Open());
        writer.Write(content);
        return path;
    }
}
