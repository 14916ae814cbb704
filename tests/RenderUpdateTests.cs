using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Rhino;
using Xunit;

namespace KeyShot9Rhino5.Tests
{
    public class RenderUpdateTests
    {
        // KeyShot's stand-in: a folder whose scene.txt holds the scene.
        static string StartKeyShot()
        {
            string folder = Host.NewFolder();
            Environment.SetEnvironmentVariable("KEYSHOT_STANDIN_DIR", folder);
            return Path.Combine(folder, "scene.txt");
        }

        // What the last connection sent to KeyShot.
        static string[] LastSent(string scene)
        {
            string[] lines = File.ReadAllLines(scene);
            return lines.Skip(Array.FindLastIndex(lines, l => l.StartsWith("connect "))).ToArray();
        }

        [Fact]
        public void RenderSendsTheModelAsANewSceneWithTheActiveCamera()
        {
            Host.Start();
            string scene = StartKeyShot();
            File.WriteAllText(scene, "an earlier scene\n");

            Assert.True(Host.Run("KeyShot9Render", "", out _));

            string[] lines = File.ReadAllLines(scene);
            Assert.Equal(new[] { "setMeterScale 1000", "setActiveCam Perspective", "connect  9 10 0" }, lines.Take(3));
            Assert.Contains("beginGroup Assembly", lines);
            Assert.Contains("      beginTriangleObject Plate", lines);
            Assert.Equal("disconnect", lines.Last());

            Environment.SetEnvironmentVariable("KEYSHOT_STANDIN_DIR", null);
            Assert.False(Host.Run("KeyShot9Render", "", out _));
        }

        [Fact]
        public void UpdateResendsOnlyWhatChanged()
        {
            RhinoDoc doc = Host.Start();
            string scene = StartKeyShot();
            Assert.True(Host.Run("KeyShot9Render", "", out _));
            doc.Objects.First(o => o.Name == "Rib").Attributes.ObjectColor = Color.Red;

            Assert.True(Host.Run("KeyShot9Update", "", out _));

            string[] sent = LastSent(scene);
            Assert.Equal("connect Assembly 9 10 1", sent[0]);
            Assert.Equal(new[] { "Rib" }, sent.Where(l => l.Trim().StartsWith("beginTriangleObject ")).Select(l => l.Trim().Substring(20)));
            Assert.Contains(sent, l => l.StartsWith("    beginGroup Plate("));
            Assert.Contains("          setMaterialName Color:255:0:0", sent);

            doc.Layers.First(l => l.Name == "Details").Name = "Ribs";
            Assert.True(Host.Run("KeyShot9Update", "", out _));
            Assert.Equal(new[] { "Rib", "Washer" },
                LastSent(scene).Where(l => l.Trim().StartsWith("beginTriangleObject ")).Select(l => l.Trim().Substring(20)));

            File.Delete(scene);
            Assert.True(Host.Run("KeyShot9Update", "", out _));
            Assert.Equal(new[] { "Base", "Plate", "Rib", "Washer" },
                LastSent(scene).Where(l => l.Trim().StartsWith("beginTriangleObject ")).Select(l => l.Trim().Substring(20)));

            Environment.SetEnvironmentVariable("KEYSHOT_STANDIN_DIR", null);
            Assert.False(Host.Run("KeyShot9Update", "", out string output));
            Assert.Contains("A connection error occurred. Please check your KeyShot installation.", output);
        }
    }
}
