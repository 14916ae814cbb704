using System;
using System.IO;
using System.Linq;
using Rhino;
using Xunit;

namespace KeyShot9Rhino5.Tests
{
    public class ExportTests
    {
        [Fact]
        public void ExportWritesTheModelToTheTypedBipFile()
        {
            Host.Start();
            string folder = Host.NewFolder();

            Assert.True(Host.Run("KeyShot9Export", Path.Combine(folder, "bracket") + "\n", out string output));

            Assert.Contains(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Assembly.bip"), output);
            string[] lines = File.ReadAllLines(Path.Combine(folder, "bracket.bip"));
            Assert.Equal("setMeterScale 1000", lines[0]);
            Assert.Equal(new[] { "Perspective", "Top", "Front detail" },
                lines.Where(l => l.StartsWith("beginCamera ")).Select(l => l.Substring(12)));
            Assert.Contains("  setProjection 1", lines);
            Assert.Contains("  setFov 39.5978", lines);
            Assert.Equal(new[] { "beginGroup Assembly", "  beginGroup Body", "    beginGroup Details" },
                lines.Where(l => l.Trim().StartsWith("beginGroup ") && !l.Contains("(")));
            int plate = Array.FindIndex(lines, l => l.EndsWith("beginTriangleObject Plate"));
            Assert.Equal(new[]
            {
                "addVertices 12 0 0 0 10 0 0 10 10 0 0 10 0", "addIndices 6 0 1 2 0 2 3", "addNormals 12 0 0 1 0 0 1 0 0 1 0 0 1",
                "addUvs 8 0 0 1 0 1 1 0 1", "setMaterialName Steel", "setDiffuse 0.752941 0.752941 0.752941", "setSpecular 0.5 0.5 0.5",
                "setDiffuseTexture " + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "brushed-steel.png"), "setDiffuseTextureScale 2 2",
                "endTriangleObject"
            }, lines.Skip(plate + 1).Take(10).Select(l => l.Trim()));
            Assert.Contains("          setMaterialName Color:0:128:255", lines);
            Assert.Contains("        setMaterialName Body:200:40:40", lines);
            Assert.DoesNotContain(lines, l => l.Contains("Hidden"));
            Assert.Contains("        transform 16 1 0 0 0 0 1 0 0 0 0 1 0 30 10 10 1", lines);
        }

        [Fact]
        public void ExportOfAnUntitledModelProposesUntitledAndWritesNothingWhenCancelled()
        {
            RhinoDoc doc = Host.Start();
            doc.Name = "";
            string proposal = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Untitled.bip");
            bool existed = File.Exists(proposal);

            Assert.False(Host.Run("KeyShot9Export", "", out string output));

            Assert.Contains(proposal, output);
            Assert.Equal(existed, File.Exists(proposal));
        }
    }
}
