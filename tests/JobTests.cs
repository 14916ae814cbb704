/*
 * Runs the example program end to end: each test points environment variables at new temporary
 * folders, feeds typed input through Run, calls Program.Main with command names, and checks the
 * printed text and written files. Console streams, environment variables and RhinoDoc.ActiveDoc
 * are process-wide, so test parallelization is disabled for the assembly. Sent reads the scene
 * file to find the triangle objects written after the last connect line.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using Rhino;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each job as the example starts it.
public class JobTests
{
	/// <summary>
	/// Runs once, before the first test in this class, so loading reads configuration from an empty
	/// temporary folder.
	/// </summary>
	static JobTests() => NewFolder("XDG_CONFIG_HOME");

	static string NewFolder(string variable = null)
	{
		// Path.GetTempPath ends with a separator, so appending a Guid names a new subfolder.
		string folder = Directory.CreateDirectory(Path.GetTempPath() + Guid.NewGuid()).FullName;
		if (variable != null)
			Environment.SetEnvironmentVariable(variable, folder);
		return folder;
	}

	// Runs the example with what is typed; returns what it printed.
	static string Run(string typed, params string[] commands)
	{
		// The old writer is restored in finally so that a throwing Main does not leave later tests
		// writing into this StringWriter. Input is not restored, because the next Run replaces it.
		TextWriter console = Console.Out;
		var output = new StringWriter();
		Console.SetOut(output);
		Console.SetIn(new StringReader(typed));
		try { Program.Main(commands); }
		finally { Console.SetOut(console); }
		return output.ToString();
	}

	// The triangle objects that the last connection to KeyShot sent.
	static string[] Sent(string scene) => File.ReadLines(scene).Reverse().TakeWhile(l => !l.StartsWith("connect ")).Reverse()
		.Select(l => l.Trim()).Where(l => l.StartsWith("beginTriangleObject ")).Select(l => l.Substring(20)).ToArray();

	[Fact]
	public void LoadingResolvesTheLibraryAndRemovesOldToolbarsOncePerVersion()
	{
		// The Windows path that OnLoad computes.
		string toolbar = NewFolder("XDG_CONFIG_HOME") + "\\McNeel\\Rhinoceros\\6.0\\UI\\Plug-ins\\KeyShot9Rhino5.rui";
		// A toolbar file that exists before the first load must be deleted by that load.
		File.WriteAllText(toolbar, "");
		Assert.DoesNotContain("Unable to load", Run(""));
		Assert.False(File.Exists(toolbar));
		// A file written after that load must survive the next load, which shows removal happens
		// once per version.
		File.WriteAllText(toolbar, "");
		Run("");
		Assert.True(File.Exists(toolbar));
	}

	[Fact]
	public void ExportWritesTheModelToTheBipFileChosen()
	{
		string proposal = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Assembly.bip");
		bool existed = File.Exists(proposal);
		// Empty input supplies no file name. The proposed path must appear in brackets before
		// Failure, and that file must exist exactly as it did before.
		Assert.Contains("[" + proposal + "]:\nKeyShot9Export: Failure", Run("", "KeyShot9Export"));
		Assert.Equal(existed, File.Exists(proposal));

		string file = Path.Combine(NewFolder(), "assembly");
		// The typed name has no extension, and the export must add .bip.
		Assert.Contains("KeyShot9Export: Success", Run(file, "KeyShot9Export"));
		string[] lines = File.ReadAllLines(file + ".bip");
		// Lines are trimmed before the Contains checks so that nesting indentation is ignored.
		// lines[0] and the group check still use untrimmed lines, where each level adds two
		// spaces.
		string text = string.Join("\n", lines.Select(l => l.Trim()));
		Assert.Equal("setMeterScale 1000", lines[0]);
		Assert.Equal(new[] { "Perspective", "Top", "Front detail" }, lines.Where(l => l.StartsWith("beginCamera ")).Select(l => l.Substring(12)));
		Assert.Equal(new[] { "beginGroup Assembly", "  beginGroup Body", "    beginGroup Details" }, lines.Where(l => l.Contains("beginGroup ") && !l.Contains("(")));
		// The counts match their values: 6 indices, 12 normals (4 × 3) and 8 uvs (4 × 2).
		Assert.Contains("10 0\naddIndices 6 0 1 2 0 2 3\naddNormals 12 0 0 1 0 0 1 0 0 1 0 0 1\naddUvs 8 0 0 1 0 1 1 0 1\nsetMaterialName Steel\n", text);
		Assert.All(new[] { "png\nsetDiffuseTextureScale 2 2", "Name Color:0:128:255", "Name Body:200:40:40", "transform 16 1 0 0 0 0 1 0 0 0 0 1 0 30 10 10 1" },
			part => Assert.Contains(part, text));
		Assert.DoesNotContain("Hidden", text);
	}

	[Fact]
	public void RenderSendsTheModelAsANewSceneWithTheActiveCamera()
	{
		string scene = NewFolder("KEYSHOT_STANDIN_DIR") + "/scene.txt";
		// Older content lets the test show that Render starts the file anew, because its first
		// three lines must be the new header.
		File.WriteAllText(scene, "an earlier scene\n");
		Assert.Contains("KeyShot9Render: Success", Run("", "KeyShot9Render"));
		Assert.Equal(new[] { "setMeterScale 1000", "setActiveCam Perspective", "connect  9 10 0" }, File.ReadLines(scene).Take(3));
		Assert.Equal(new[] { "Base", "Plate", "Rib", "Washer" }, Sent(scene));

		Environment.SetEnvironmentVariable("KEYSHOT_STANDIN_DIR", null);
		// With KEYSHOT_STANDIN_DIR unset, the same command must report Failure.
		Assert.Contains("KeyShot9Render: Failure", Run("", "KeyShot9Render"));
	}

	[Fact]
	public void UpdateResendsOnlyWhatChanged()
	{
		string scene = NewFolder("KEYSHOT_STANDIN_DIR") + "/scene.txt";
		// Render first, so Update has an earlier send to compare against.
		Run("", "KeyShot9Render");
		// Only Rib changes, so only Rib may follow the latest connect.
		RhinoDoc.ActiveDoc.Objects.First(o => o.Name == "Rib").Attributes.ObjectColor = Color.Red;
		Assert.True(RhinoApp.RunScript("KeyShot9Update", false));
		Assert.Equal(new[] { "Rib" }, Sent(scene));
		Assert.Contains("connect Assembly 9 10 1", File.ReadLines(scene));
		Assert.Equal(2, File.ReadLines(scene).Count(l => l.StartsWith("    beginGroup Plate(")));

		// Without the scene file, Update must send every object again.
		File.Delete(scene);
		Assert.True(RhinoApp.RunScript("KeyShot9Update", false));
		Assert.Equal(new[] { "Base", "Plate", "Rib", "Washer" }, Sent(scene));

		Environment.SetEnvironmentVariable("KEYSHOT_STANDIN_DIR", null);
		Assert.Contains("A connection error occurred. Please check your KeyShot installation.\nKeyShot9Update: Failure", Run("", "KeyShot9Update"));
	}

	[Fact]
	public void HelpOpensTheHelpPage()
	{
		// A browser's stand-in at the page's address, first on PATH.
		string folder = NewFolder(), path = Environment.GetEnvironmentVariable("PATH");
		// The script only creates a marker file. Prepending its folder to PATH lets the help
		// launch find it.
		string browser = Directory.CreateDirectory(folder + "/https:/docs.example/wiki/display/KP").FullName + "/Rhinoceros";
		File.WriteAllText(browser, "#!/bin/sh\ntouch " + folder + "/opened\n");
		// Without the execute bit the shell script could not be launched.
		Process.Start("chmod", "+x " + browser).WaitForExit();
		Environment.SetEnvironmentVariable("PATH", folder + ":" + path);
		try { Assert.Contains("KeyShot9Help: Success", Run("", "KeyShot9Help")); }
		finally { Environment.SetEnvironmentVariable("PATH", path); }
		// The launch may finish after Run returns, so the test polls up to 100 times at 100 ms,
		// about 10 seconds, for the marker.
		for (int wait = 0; wait < 100 && !File.Exists(folder + "/opened"); wait++)
			Thread.Sleep(100);
		Assert.True(File.Exists(folder + "/opened"));
	}
}
