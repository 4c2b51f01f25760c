/*
 * Embeds a grid of small boxes into a 3MF package and later checks that grid against a manifest.
 * AddWatermark hashes job, device, creator and customer into a SHA-256 payload. It appends boxes
 * encoding the first eight payload bytes to the mesh with the most vertices, then rebuilds the ZIP
 * through a temporary file with the edited model and a manifest entry. ValidateWatermark reads
 * that manifest and compares its identity fields and payload hash with recomputed values. It then
 * rehashes the vertex and triangle ranges the manifest names. The manifest's start indices and
 * counts are what tie the two calls together.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace GarraVel.Client.Services;

/// <summary>
/// Bettet ein aus Auftrags-, Geräte-, Ersteller- und Kundendaten abgeleitetes Raster kleiner Quader
/// in das größte Mesh einer 3MF-Datei ein. Ein beigelegtes Manifest erlaubt die spätere Prüfung
/// der Zuordnung und der unveränderten Markierungsgeometrie.
/// </summary>
public sealed class ThreeMfGeometricWatermarkService
{
    /// <summary>
    /// The rewrite in AddWatermark skips any existing entry with this name (case-insensitive) and
    /// then writes a new one, so each run leaves a single manifest.
    /// </summary>
    private const string ManifestEntryName = "TELSAREX/geometric-watermark.xml";
    /// <summary>
    /// Optional sink for status messages; when null, the ?. calls skip logging entirely.
    /// </summary>
    private readonly Action<string>? _log;

    public ThreeMfGeometricWatermarkService(Action<string>? log = null)
    {
        _log = log;
    }

    /// <summary>
    /// Order matters: start indices are captured before the marker is appended, and the in-memory
    /// document is edited before the package is rewritten, so the manifest describes exactly what
    /// was saved.
    /// </summary>
    public void AddWatermark(
        string filePath,
        string jobUuid,
        long deviceId,
        string creatorName,
        string customerName)
    {
        ValidateIdentity(creatorName, customerName);
        var payload = CreatePayload(jobUuid, deviceId, creatorName, customerName);
        var target = LoadTarget(filePath);

        // New vertex and triangle elements are created in the root's namespace so they sit beside
        // the existing ones under the same names.
        var ns = target.Document.Root?.Name.Namespace
            ?? throw new InvalidDataException("Das 3MF-Modell besitzt keinen XML-Namensraum.");
        var vertices = target.Mesh.Element(ns + "vertices")
            ?? throw new InvalidDataException("Das 3MF-Mesh besitzt keine Vertex-Liste.");
        var triangles = target.Mesh.Element(ns + "triangles")
            ?? throw new InvalidDataException("Das 3MF-Mesh besitzt keine Dreiecksliste.");
        var vertexElements = vertices.Elements(ns + "vertex").ToList();
        // Fewer than four points cannot span a volume, and BuildMarker needs a nonzero extent on
        // every axis.
        if (vertexElements.Count < 4)
        {
            throw new InvalidDataException("Das 3MF-Mesh enthält zu wenig Geometrie.");
        }

        // Marker vertices are numbered after the existing ones; with 1200 model vertices the first
        // box uses indices 1200 to 1207, so marker triangles never reference model vertices.
        var vertexStart = vertexElements.Count;
        var triangleStart = triangles.Elements(ns + "triangle").Count();
        // Bounds come only from the model's own vertices, captured before anything is appended.
        var marker = BuildMarker(ns, GetBounds(vertexElements), vertexStart, payload);
        vertices.Add(marker.Vertices);
        triangles.Add(marker.Triangles);
        // The hash covers the same attribute strings that are serialized, which ValidateWatermark
        // later reads back from the saved model.
        var geometryHash = ComputeGeometryHash(marker.Vertices, marker.Triangles);

        // The source archive stays open for reading while the new one is written, so output goes
        // to a sibling file; the finally block removes that file if anything throws before the
        // move.
        var temporaryPath = filePath + ".geo.tmp";
        try
        {
            using (var source = ZipFile.OpenRead(filePath))
            using (var target3mf = ZipFile.Open(temporaryPath, ZipArchiveMode.Create))
            {
                foreach (var entry in source.Entries)
                {
                    if (string.Equals(entry.FullName, ManifestEntryName, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // Every entry is recompressed; only the entry LoadTarget chose gets the edited
                    // document, and all others are copied stream to stream.
                    var copy = target3mf.CreateEntry(entry.FullName, CompressionLevel.Optimal);
                    if (string.Equals(entry.FullName, target.EntryName, StringComparison.Ordinal))
                    {
                        using var output = copy.Open();
                        SaveDocument(target.Document, output);
                    }
                    else
                    {
                        using var input = entry.Open();
                        using var output = copy.Open();
                        input.CopyTo(output);
                    }
                }

                // The manifest is added after all copied entries, inside the same archive scope.
                using var manifest = target3mf
                    .CreateEntry(ManifestEntryName, CompressionLevel.Optimal)
                    .Open();
                SaveDocument(
                    CreateManifest(
                        jobUuid,
                        deviceId,
                        creatorName,
                        customerName,
                        target.EntryName,
                        target.ObjectId,
                        vertexStart,
                        marker.Vertices.Count,
                        triangleStart,
                        marker.Triangles.Count,
                        Convert.ToHexString(payload),
                        geometryHash),
                    manifest);
            }

            // The move runs after both archives are disposed, so the temporary file is complete
            // and the original is no longer open.
            File.Move(temporaryPath, filePath, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }

        // CellCount is the number of boxes: 20 fixed border cells plus one per set payload bit, so
        // between 20 and 84.
        _log?.Invoke(
            $"GEOMETRIE-WASSERZEICHEN: {marker.CellCount} " +
            "codierte Mikroelemente in das Modell-Mesh integriert.");
    }

    /// <summary>
    /// Checks run in order: manifest present, identity fields, payload hash, then geometry. Value
    /// mismatches throw InvalidOperationException, structural problems InvalidDataException;
    /// returning normally means every check passed.
    /// </summary>
    public void ValidateWatermark(
        string filePath,
        string expectedJobUuid,
        long expectedDeviceId,
        string expectedCreatorName,
        string expectedCustomerName)
    {
        ValidateIdentity(expectedCreatorName, expectedCustomerName);
        using var package = ZipFile.OpenRead(filePath);

        XDocument manifest;
        using (var manifestStream = (package.GetEntry(ManifestEntryName)
            ?? throw new InvalidOperationException("Das geometrische Wasserzeichen fehlt.")).Open())
        {
            manifest = XDocument.Load(manifestStream, LoadOptions.None);
        }

        var root = manifest.Root
            ?? throw new InvalidDataException("Das Manifest des geometrischen Wasserzeichens ist leer.");
        RequireValue(root, "Version", "1");
        RequireValue(root, "JobId", expectedJobUuid);
        // XElement stores the long with invariant formatting, so the expected text must use the
        // invariant culture too.
        RequireValue(root, "DeviceId", expectedDeviceId.ToString(CultureInfo.InvariantCulture));
        RequireValue(root, "CreatorName", expectedCreatorName);
        RequireValue(root, "CustomerName", expectedCustomerName);

        var expectedPayload = CreatePayload(
            expectedJobUuid,
            expectedDeviceId,
            expectedCreatorName,
            expectedCustomerName);
        // The hash is recomputed from the expected inputs rather than taken from the manifest;
        // Convert.ToHexString yields uppercase, and the ordinal comparison is case-sensitive.
        RequireValue(root, "PayloadSha256", Convert.ToHexString(expectedPayload));

        // Where the marker lives is read from the manifest; IntValue rejects anything but plain
        // non-negative digits.
        var modelEntryName = Value(root, "ModelEntry");
        var objectId = Value(root, "ObjectId");
        var vertexStart = IntValue(root, "VertexStart");
        var vertexCount = IntValue(root, "VertexCount");
        var triangleStart = IntValue(root, "TriangleStart");
        var triangleCount = IntValue(root, "TriangleCount");
        var geometryHash = Value(root, "GeometrySha256");

        XDocument document;
        using (var modelStream = (package.GetEntry(modelEntryName)
            ?? throw new InvalidDataException("Die im Wasserzeichen referenzierte 3MF-Geometrie fehlt.")).Open())
        {
            document = XDocument.Load(modelStream, LoadOptions.None);
        }

        var ns = document.Root?.Name.Namespace
            ?? throw new InvalidDataException("Das 3MF-Modell besitzt keinen XML-Namensraum.");
        // The first object anywhere in the document whose id attribute matches exactly is used.
        var markedObject = document.Descendants(ns + "object")
            .FirstOrDefault(element => string.Equals((string?)element.Attribute("id"), objectId, StringComparison.Ordinal))
            ?? throw new InvalidDataException("Das markierte 3MF-Objekt wurde nicht gefunden.");
        var mesh = markedObject.Element(ns + "mesh")
            ?? throw new InvalidDataException("Das markierte 3MF-Objekt besitzt kein Mesh.");
        // Skip/Take cut out the recorded range; a missing vertices or triangles element gives an
        // empty list, which the count check then rejects unless the recorded count is zero.
        var markerVertices = mesh.Element(ns + "vertices")?
            .Elements(ns + "vertex")
            .Skip(vertexStart)
            .Take(vertexCount)
            .ToList() ?? [];
        var markerTriangles = mesh.Element(ns + "triangles")?
            .Elements(ns + "triangle")
            .Skip(triangleStart)
            .Take(triangleCount)
            .ToList() ?? [];
        // Fewer elements than recorded means the range runs past the end of the mesh.
        if (markerVertices.Count != vertexCount || markerTriangles.Count != triangleCount)
        {
            throw new InvalidOperationException("Die Geometrie des Wasserzeichens ist unvollständig.");
        }

        // Convert.FromHexString throws FormatException on a malformed manifest hash;
        // FixedTimeEquals returns false when lengths differ.
        var actualHash = ComputeGeometryHash(markerVertices, markerTriangles);
        if (!CryptographicOperations.FixedTimeEquals(
                Convert.FromHexString(geometryHash),
                Convert.FromHexString(actualHash)))
        {
            throw new InvalidOperationException("Die Geometrie des Wasserzeichens wurde verändert.");
        }

        _log?.Invoke("SCHUTZ: Geometrisches Wasserzeichen sowie Ersteller- und Kundenzuordnung geprüft.");
    }

    /// <summary>
    /// Scans every *.model entry and keeps the object whose mesh has the most vertices; the strict
    /// comparison keeps the earlier object on a tie. PreserveWhitespace keeps untouched parts of
    /// the chosen document as they were when it is saved again.
    /// </summary>
    private static ModelTarget LoadTarget(string filePath)
    {
        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException("Die 3MF-Datei für das geometrische Wasserzeichen fehlt.", filePath);
        }

        using var package = ZipFile.OpenRead(filePath);
        ModelTarget? best = null;
        int bestVertexCount = -1;
        foreach (var entry in package.Entries.Where(item =>
                     item.FullName.EndsWith(".model", StringComparison.OrdinalIgnoreCase)))
        {
            XDocument document;
            try
            {
                using var stream = entry.Open();
                document = XDocument.Load(stream, LoadOptions.PreserveWhitespace);
            }
            catch (XmlException)
            {
                // *.model-Einträge ohne gültiges XML werden nicht als Geometrie betrachtet.
                continue;
            }

            var ns = document.Root?.Name.Namespace ?? XNamespace.None;
            foreach (var obj in document.Descendants(ns + "object"))
            {
                var mesh = obj.Element(ns + "mesh");
                var vertexCount = mesh?.Element(ns + "vertices")?.Elements(ns + "vertex").Count() ?? 0;
                // Objects without a mesh element are skipped, as are meshes no larger than the
                // current best.
                if (mesh is null || vertexCount <= bestVertexCount)
                {
                    continue;
                }

                best = new ModelTarget(
                    entry.FullName,
                    (string?)obj.Attribute("id") ?? throw new InvalidDataException("Ein 3MF-Mesh besitzt keine Objekt-ID."),
                    document,
                    mesh);
                bestVertexCount = vertexCount;
            }
        }

        return best ?? throw new InvalidDataException("In der 3MF-Datei wurde kein geeignetes Modell-Mesh gefunden.");
    }

    /// <summary>
    /// Legt ein 10×10-Raster kleiner Quader flach auf die Unterseite der dünnsten Modellachse.
    /// Rand- und Eckzellen sind immer gesetzt, die inneren 8×8 Zellen tragen 64 Bits der Nutzlast.
    /// </summary>
    private static MarkerGeometry BuildMarker(
        XNamespace ns,
        Bounds bounds,
        int vertexStart,
        byte[] payload)
    {
        var size = new[]
        {
            bounds.MaxX - bounds.MinX,
            bounds.MaxY - bounds.MinY,
            bounds.MaxZ - bounds.MinZ,
        };
        // The thinnest extent becomes the normal; on equal extents IndexOf picks the lowest axis.
        var normalAxis = Array.IndexOf(size, size.Min());
        // The other two axes in cyclic order: normal Z (2) gives X then Y, normal X (0) gives Y
        // then Z.
        var crossAxes = new[] { (normalAxis + 1) % 3, (normalAxis + 2) % 3 };
        var crossMinimum = Math.Min(size[crossAxes[0]], size[crossAxes[1]]);
        if (crossMinimum <= 0 || size[normalAxis] <= 0)
        {
            throw new InvalidDataException("Das 3MF-Modell besitzt keine dreidimensionale Ausdehnung.");
        }

        // Cell edge is 1/80 of the smaller cross extent, clamped: 40 gives 0.5, 4 gives 0.05
        // raised to 0.08, 100 gives 1.25 lowered to 0.6. Boxes fill 82% of a cell, and the grid
        // spans 10 cells.
        var cellSize = Math.Clamp(crossMinimum / 80.0, 0.08, 0.6);
        var elementSize = cellSize * 0.82;
        var markerHeight = cellSize * 10;
        // With cellSize 0.5 and a thin extent of 10, depth is max(0.125, 0.04) = 0.125, capped at
        // 0.4; a thin extent of 1 caps it at 0.04.
        var depth = Math.Min(Math.Max(cellSize * 0.25, 0.04), size[normalAxis] * 0.04);
        var baseOrigin = new[] { bounds.MinX, bounds.MinY, bounds.MinZ };
        var origin = (double[])baseOrigin.Clone();
        // Centers the grid on each cross axis but keeps at least one cell from the minimum edge;
        // extent 40 with cell 0.5 gives an offset of (40 − 5) / 2 = 17.5.
        origin[crossAxes[0]] = baseOrigin[crossAxes[0]] + Math.Max(cellSize, (size[crossAxes[0]] - markerHeight) / 2);
        origin[crossAxes[1]] = baseOrigin[crossAxes[1]] + Math.Max(cellSize, (size[crossAxes[1]] - markerHeight) / 2);
        // Boxes span from 0.2·depth to 1.2·depth above the minimum of the thinnest axis.
        origin[normalAxis] = baseOrigin[normalAxis] + depth * 0.2;

        var vertices = new List<XElement>();
        var triangles = new List<XElement>();
        int markedCells = 0;
        // Columns advance along the first cross axis and rows along the second, one cell edge per
        // step.
        for (int row = 0; row < 10; row++)
        {
            for (int column = 0; column < 10; column++)
            {
                if (IsMarkedCell(payload, row, column))
                {
                    AddBox(ns, vertices, triangles, vertexStart, crossAxes[0], crossAxes[1], normalAxis,
                        origin[crossAxes[0]] + column * cellSize,
                        origin[crossAxes[1]] + row * cellSize,
                        origin[normalAxis],
                        elementSize,
                        depth);
                    markedCells++;
                }
            }
        }

        return new MarkerGeometry(vertices, triangles, markedCells);
    }

    /// <summary>
    /// Row 0, column 0 and cell (9,9) are always set; the inner 8×8 cells read payload bits
    /// most-significant first. Row 2, column 3 gives innerIndex 10, so byte 1 with mask 0x20. Other
    /// cells in row 9 or column 9 stay empty, and payload bytes 8 to 31 are not encoded.
    /// </summary>
    private static bool IsMarkedCell(byte[] payload, int row, int column)
    {
        if (row == 0 || column == 0 || (row == 9 && column == 9))
        {
            return true;
        }

        if (row >= 1 && row <= 8 && column >= 1 && column <= 8)
        {
            int innerIndex = (row - 1) * 8 + (column - 1);
            return (payload[innerIndex / 8] & (1 << (7 - (innerIndex % 8)))) != 0;
        }

        return false;
    }

    /// <summary>
    /// baseIndex continues numbering after all vertices already in the list, so successive boxes
    /// get consecutive, non-overlapping indices.
    /// </summary>
    private static void AddBox(
        XNamespace ns,
        ICollection<XElement> vertices,
        ICollection<XElement> triangles,
        int originalVertexCount,
        int uAxis,
        int vAxis,
        int normalAxis,
        double u0,
        double v0,
        double n0,
        double side,
        double depth)
    {
        int baseIndex = originalVertexCount + vertices.Count;
        for (int i = 0; i < 8; i++)
        {
            // Corner i uses bit 0 for the u offset, bit 1 for v and bit 2 for the normal offset,
            // so corners 0–3 lie at n0 and 4–7 at n0 + depth.
            var point = new double[3];
            point[uAxis] = u0 + ((i & 1) == 0 ? 0 : side);
            point[vAxis] = v0 + ((i & 2) == 0 ? 0 : side);
            point[normalAxis] = n0 + ((i & 4) == 0 ? 0 : depth);
            vertices.Add(new XElement(ns + "vertex",
                new XAttribute("x", Format(point[0])),
                new XAttribute("y", Format(point[1])),
                new XAttribute("z", Format(point[2]))));
        }

        // Two triangles per face of the box, six faces: bottom, top, v = v0, v = v0 + side, u =
        // u0, u = u0 + side.
        ReadOnlySpan<int> faces =
        [
            0, 2, 1, 1, 2, 3,
            4, 5, 6, 5, 7, 6,
            0, 1, 4, 1, 5, 4,
            2, 6, 3, 3, 6, 7,
            0, 4, 2, 2, 4, 6,
            1, 3, 5, 3, 7, 5,
        ];
        for (int triangle = 0; triangle < 12; triangle++)
        {
            triangles.Add(new XElement(ns + "triangle",
                new XAttribute("v1", baseIndex + faces[triangle * 3]),
                new XAttribute("v2", baseIndex + faces[triangle * 3 + 1]),
                new XAttribute("v3", baseIndex + faces[triangle * 3 + 2])));
        }
    }

    /// <summary>
    /// Seeded with infinities so the first vertex sets every bound; Coordinate throws on any
    /// missing or unparsable value.
    /// </summary>
    private static Bounds GetBounds(IEnumerable<XElement> vertices)
    {
        var minX = double.PositiveInfinity;
        var minY = double.PositiveInfinity;
        var minZ = double.PositiveInfinity;
        var maxX = double.NegativeInfinity;
        var maxY = double.NegativeInfinity;
        var maxZ = double.NegativeInfinity;

        foreach (var vertex in vertices)
        {
            var x = Coordinate(vertex, "x");
            var y = Coordinate(vertex, "y");
            var z = Coordinate(vertex, "z");
            minX = Math.Min(minX, x);
            minY = Math.Min(minY, y);
            minZ = Math.Min(minZ, z);
            maxX = Math.Max(maxX, x);
            maxY = Math.Max(maxY, y);
            maxZ = Math.Max(maxZ, z);
        }

        return new Bounds(minX, minY, minZ, maxX, maxY, maxZ);
    }

    private static double Coordinate(XElement vertex, string name)
    {
        var text = (string?)vertex.Attribute(name)
            ?? throw new InvalidDataException("Ein 3MF-Vertex besitzt keine " + name + "-Koordinate.");
        // Invariant Float style accepts forms such as "1.5e-3"; NaN and infinities parse but are
        // rejected by IsFinite.
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) || !double.IsFinite(value))
        {
            throw new InvalidDataException("Ungültige 3MF-Koordinate: " + text);
        }

        return value;
    }

    /// <summary>
    /// Element names must match those read by Value, IntValue and RequireValue; the root carries no
    /// namespace.
    /// </summary>
    private static XDocument CreateManifest(
        string jobUuid,
        long deviceId,
        string creatorName,
        string customerName,
        string modelEntry,
        string objectId,
        int vertexStart,
        int vertexCount,
        int triangleStart,
        int triangleCount,
        string payloadHash,
        string geometryHash)
    {
        return new XDocument(
            new XElement("TelsarexGeometricWatermark",
                new XElement("Version", "1"),
                new XElement("JobId", jobUuid),
                new XElement("DeviceId", deviceId),
                new XElement("CreatorName", creatorName),
                new XElement("CustomerName", customerName),
                new XElement("ModelEntry", modelEntry),
                new XElement("ObjectId", objectId),
                new XElement("VertexStart", vertexStart),
                new XElement("VertexCount", vertexCount),
                new XElement("TriangleStart", triangleStart),
                new XElement("TriangleCount", triangleCount),
                new XElement("PayloadSha256", payloadHash),
                new XElement("GeometrySha256", geometryHash)));
    }

    /// <summary>
    /// Fields are joined with '|' behind a fixed prefix and hashed as UTF-8 into 32 bytes. The grid
    /// uses bytes 0–7, and the manifest stores the full hex string.
    /// </summary>
    private static byte[] CreatePayload(string jobUuid, long deviceId, string creatorName, string customerName)
    {
        var source = $"TELSAREX-GEO-V1|{jobUuid}|{deviceId}|{creatorName}|{customerName}";
        return SHA256.HashData(Encoding.UTF8.GetBytes(source));
    }

    /// <summary>
    /// Hashes the attribute text, not parsed numbers, so rewriting "1.50" as "1.5" changes the
    /// result. Element order matters, and a missing attribute contributes nothing between its
    /// separators.
    /// </summary>
    private static string ComputeGeometryHash(IEnumerable<XElement> vertices, IEnumerable<XElement> triangles)
    {
        var source = new StringBuilder();
        foreach (var vertex in vertices)
        {
            source.Append("V|")
                .Append((string?)vertex.Attribute("x")).Append('|')
                .Append((string?)vertex.Attribute("y")).Append('|')
                .Append((string?)vertex.Attribute("z")).Append('\n');
        }

        foreach (var triangle in triangles)
        {
            source.Append("T|")
                .Append((string?)triangle.Attribute("v1")).Append('|')
                .Append((string?)triangle.Attribute("v2")).Append('|')
                .Append((string?)triangle.Attribute("v3")).Append('\n');
        }

        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source.ToString())));
    }

    /// <summary>
    /// UTF-8 without BOM and unindented; CloseOutput is false so the caller's using disposes the
    /// entry stream.
    /// </summary>
    private static void SaveDocument(XDocument document, Stream output)
    {
        using var writer = XmlWriter.Create(output, new XmlWriterSettings
        {
            Encoding = new UTF8Encoding(false),
            Indent = false,
            CloseOutput = false,
        });
        document.Save(writer);
    }

    /// <summary>
    /// Invariant, up to nine decimals with trailing zeros dropped: 12.5 becomes "12.5" and
    /// 0.0000000001 becomes "0".
    /// </summary>
    private static string Format(double value) => value.ToString("0.#########", CultureInfo.InvariantCulture);

    private static string Value(XElement root, string elementName) =>
        root.Element(elementName)?.Value ?? throw new InvalidDataException($"Wasserzeichenfeld {elementName} fehlt.");

    /// <summary>
    /// NumberStyles.None accepts only digits, so signs, spaces and values beyond int range fail and
    /// throw.
    /// </summary>
    private static int IntValue(XElement root, string elementName)
    {
        if (!int.TryParse(Value(root, elementName), NumberStyles.None, CultureInfo.InvariantCulture, out var value) || value < 0)
        {
            throw new InvalidDataException($"Wasserzeichenfeld {elementName} ist ungültig.");
        }

        return value;
    }

    /// <summary>
    /// Exact ordinal match; whitespace or case differences count as a mismatch.
    /// </summary>
    private static void RequireValue(XElement root, string elementName, string expected)
    {
        if (!string.Equals(Value(root, elementName), expected, StringComparison.Ordinal))
        {
            throw new InvalidOperationException($"Das Wasserzeichenfeld {elementName} stimmt nicht.");
        }
    }

    /// <summary>
    /// Null, empty or whitespace-only names are rejected before any file is opened.
    /// </summary>
    private static void ValidateIdentity(string creatorName, string customerName)
    {
        if (string.IsNullOrWhiteSpace(creatorName))
        {
            throw new InvalidOperationException("Der serverseitige Erstellername fehlt.");
        }

        if (string.IsNullOrWhiteSpace(customerName))
        {
            throw new InvalidOperationException("Der serverseitige Kundenname fehlt.");
        }
    }

    /// <summary>
    /// Mesh points into Document, so elements added through Mesh appear when Document is saved.
    /// </summary>
    private sealed record ModelTarget(string EntryName, string ObjectId, XDocument Document, XElement Mesh);

    private sealed record MarkerGeometry(
        List<XElement> Vertices,
        List<XElement> Triangles,
        int CellCount);

    private sealed record Bounds(
        double MinX,
        double MinY,
        double MinZ,
        double MaxX,
        double MaxY,
        double MaxZ);
}
