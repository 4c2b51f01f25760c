using System.Globalization;
using System.IO.Compression;
using System.Xml.Linq;
using GarraVel.Client.Models;
using GarraVel.Client.Services;

namespace GarraVel.Client.Tests;

public class FileJobsTests
{
    private const string Job = "job-1";
    private const long Device = 42;

    /// <summary>Wie Download_Click: beide Wasserzeichen, Modell-Hash, Lizenzdaten mit Signatur.</summary>
    private static (string Path, string Hash) DownloadedFile(string signature = "signatur")
    {
        var path = ThreeMfTestFile.Create();
        new ThreeMfGeometricWatermarkService().AddWatermark(path, Job, Device, "Ersteller", "Kunde");
        var watermark = new ThreeMfWatermarkService();
        watermark.AddWatermark(path, Job, Device, DateTime.Now, "Ersteller", "Kunde");
        var hash = new ThreeMfIntegrityService().ComputeModelHash(path);
        watermark.UpdateLicenseData(path, Job, Device, DateTime.Now, "Ersteller", "Kunde", hash, signature);
        return (path, hash);
    }

    [Fact]
    public void DownloadAndConfirm_WatermarksAndHashValidate()
    {
        var (path, hash) = DownloadedFile();

        new ThreeMfWatermarkService().ValidateWatermark(path, Job, "Ersteller", "Kunde", hash);
        new ThreeMfGeometricWatermarkService().ValidateWatermark(path, Job, Device, "Ersteller", "Kunde");

        Assert.Equal(hash, new ThreeMfIntegrityService().ComputeModelHash(path));
        using var archive = ZipFile.OpenRead(path);
        var model = XDocument.Load(archive.GetEntry("3D/3dmodel.model")!.Open());
        Assert.True(model.Descendants().Count(element => element.Name.LocalName == "vertex") > 8);
    }

    [Fact]
    public void Validation_RefusesOtherIdentityAndMissingSignature()
    {
        var (path, hash) = DownloadedFile();
        var watermark = new ThreeMfWatermarkService();
        var geometric = new ThreeMfGeometricWatermarkService();

        Assert.Throws<InvalidOperationException>(() => geometric.ValidateWatermark(path, Job, Device, "Anderer", "Kunde"));
        Assert.Throws<InvalidOperationException>(() => geometric.ValidateWatermark(path, "job-2", Device, "Ersteller", "Kunde"));
        Assert.Throws<InvalidOperationException>(() => watermark.ValidateWatermark(path, Job, "Ersteller", "Anderer Kunde", hash));
        Assert.Throws<InvalidOperationException>(() => watermark.ValidateWatermark(path, "job-2", "Ersteller", "Kunde", hash));
        var (unsigned, unsignedHash) = DownloadedFile(signature: "");
        Assert.Throws<InvalidOperationException>(() => watermark.ValidateWatermark(unsigned, Job, "Ersteller", "Kunde", unsignedHash));
    }

    [Fact]
    public void Validation_RefusesChangedMarkerVertex()
    {
        var (path, _) = DownloadedFile();
        using (var archive = ZipFile.Open(path, ZipArchiveMode.Update))
        {
            var entry = archive.GetEntry("3D/3dmodel.model")!;
            XDocument model;
            using (var stream = entry.Open())
            {
                model = XDocument.Load(stream);
            }

            var markerVertex = model.Descendants().Where(element => element.Name.LocalName == "vertex").ElementAt(8);
            markerVertex.SetAttributeValue("x", "1.5");
            entry.Delete();
            using var output = archive.CreateEntry("3D/3dmodel.model").Open();
            model.Save(output);
        }

        var exception = Assert.Throws<InvalidOperationException>(
            () => new ThreeMfGeometricWatermarkService().ValidateWatermark(path, Job, Device, "Ersteller", "Kunde"));
        Assert.Contains("verändert", exception.Message);
    }

    [Fact]
    public void GeometricWatermark_MarkerBoxesFaceOutward_AlsoWhenThinInY()
    {
        // Der Testquader ist 40×30×5 mm; mit getauschtem y und z ist er in Y am dünnsten.
        var thinInY = ThreeMfTestFile.CubeModel.Replace(" y=", " t=").Replace(" z=", " y=").Replace(" t=", " z=");
        foreach (var content in new[] { ThreeMfTestFile.CubeModel, thinInY })
        {
            var path = ThreeMfTestFile.Create(content: content);
            new ThreeMfGeometricWatermarkService().AddWatermark(path, Job, Device, "Ersteller", "Kunde");
            using var archive = ZipFile.OpenRead(path);
            var model = XDocument.Load(archive.GetEntry("3D/3dmodel.model")!.Open());
            var points = model.Descendants().Where(element => element.Name.LocalName == "vertex")
                .Select(vertex => new[] { "x", "y", "z" }.Select(axis => double.Parse((string)vertex.Attribute(axis)!, CultureInfo.InvariantCulture)).ToArray())
                .ToList();
            foreach (var triangle in model.Descendants().Where(element => element.Name.LocalName == "triangle").Skip(12))
            {
                var (a, b, c) = ((int)triangle.Attribute("v1")!, (int)triangle.Attribute("v2")!, (int)triangle.Attribute("v3")!);
                var boxStart = a - (a - 8) % 8;
                double Edge(int to, int axis) => points[to][axis] - points[a][axis];
                double Outward(int axis) => points[a][axis] - Enumerable.Range(boxStart, 8).Average(index => points[index][axis]);
                var normal = new[]
                {
                    Edge(b, 1) * Edge(c, 2) - Edge(b, 2) * Edge(c, 1),
                    Edge(b, 2) * Edge(c, 0) - Edge(b, 0) * Edge(c, 2),
                    Edge(b, 0) * Edge(c, 1) - Edge(b, 1) * Edge(c, 0),
                };
                Assert.True(normal[0] * Outward(0) + normal[1] * Outward(1) + normal[2] * Outward(2) > 0);
            }
        }
    }

    [Fact]
    public void ModelHash_FileWithoutModel_HasNone()
    {
        var path = ThreeMfTestFile.Create(entryName: "Metadata/thumbnail.txt", content: "kein Modell");

        Assert.Throws<InvalidOperationException>(() => new ThreeMfIntegrityService().ComputeModelHash(path));
    }

    [Fact]
    public void SlicerIntegrity_RefusesOtherNameAndOtherContent()
    {
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "GarraVelTests", Guid.NewGuid().ToString("N"))).FullName;
        var otherName = Path.Combine(folder, "OrcaSlicer.exe");
        var otherContent = Path.Combine(folder, "TELSAREX-OrcaSlicer.exe");
        File.WriteAllText(otherName, "anderes Programm");
        File.WriteAllText(otherContent, "anderes Programm");
        var integrity = new TelsarexSlicerIntegrityService();

        Assert.Contains("ausschließlich", Assert.Throws<InvalidOperationException>(() => integrity.Validate(otherName)).Message);
        Assert.Contains("verändert", Assert.Throws<InvalidOperationException>(() => integrity.Validate(otherContent)).Message);
    }

    [Fact]
    public async Task Recovery_SavesLoadsCleansUp_AndSetsCorruptStateAside()
    {
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "GarraVelTests", Guid.NewGuid().ToString("N"))).FullName;
        var temporaryFile = Path.Combine(folder, "druck.3mf");
        File.WriteAllText(temporaryFile, "3MF");
        File.SetAttributes(temporaryFile, FileAttributes.ReadOnly);
        var recovery = new RecoveryManager(folder);

        await recovery.SaveAsync(new RecoveryState { JobUuid = Job, Stage = "protected", TemporaryFilePath = temporaryFile, DownloadFilePath = temporaryFile });
        var state = await recovery.LoadAsync();
        var cleanup = recovery.CleanupRecoveredFiles(state!);
        File.WriteAllText(Path.Combine(folder, "active-print.json"), "{ kaputt");
        var corrupt = await recovery.LoadAsync();

        Assert.Equal((Job, "protected"), (state!.JobUuid, state.Stage));
        Assert.Equal(new RecoveryCleanupResult(1, 0), cleanup);
        Assert.False(File.Exists(temporaryFile));
        Assert.Null(corrupt);
        Assert.False(File.Exists(Path.Combine(folder, "active-print.json")));
        Assert.Single(Directory.GetFiles(folder, "active-print.json.corrupt-*"));
    }

    [Fact]
    public void TempCleanup_DeletesOldFiles_KeepsNewer()
    {
        var root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "GarraVelTests", Guid.NewGuid().ToString("N"))).FullName;
        var oldFile = Path.Combine(Directory.CreateDirectory(Path.Combine(root, "decrypted")).FullName, "alt.3mf");
        var newFile = Path.Combine(root, "neu.3mf");
        File.WriteAllText(oldFile, "alt");
        File.WriteAllText(newFile, "neu");
        File.SetLastWriteTimeUtc(oldFile, DateTime.UtcNow.AddDays(-2));

        var result = new TempFileManager(root).Cleanup(TimeSpan.FromDays(1));

        Assert.Equal(new TempCleanupResult(1, 0), result);
        Assert.False(File.Exists(oldFile));
        Assert.True(File.Exists(newFile));
    }
}
