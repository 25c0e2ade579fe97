using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Godot;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zoetrope.Tests;

/// <summary>
/// A converted place written into a temporary folder and run by the real ZoetropeLuaVM in a
/// SceneTree, as the engine would: res:// is the folder, user:// a folder inside it.
/// </summary>
internal sealed class Place : IDisposable
{
    private readonly List<object> _instances = new();
    private readonly List<object> _scripts = new();
    private readonly StringWriter _output = new();
    private readonly TextWriter _console = Console.Out;

    public Place()
    {
        Root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "zoetrope-" + Guid.NewGuid().ToString("N"))).FullName;
        Directory.CreateDirectory(Path.Combine(Root, "generated", "scripts"));
        Directory.CreateDirectory(Path.Combine(Root, "user"));
        ProjectSettings.ResourcePath = Root;
        ProjectSettings.UserDataPath = Path.Combine(Root, "user");
    }

    public string Root { get; }
    public SceneTree Tree { get; private set; }
    public ZoetropeLuaVM Vm { get; private set; }
    public double Clock { get; private set; }
    public string Printed => _output.ToString();
    public string[] PrintedLines => Printed.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line => line.TrimEnd('\r')).ToArray();

    public Place Instance(string path, string className, object properties = null)
    {
        _instances.Add(new { path, className, name = path[(path.LastIndexOf('.') + 1)..], properties = properties ?? new { } });
        return this;
    }

    /// <summary>A script object and its record; a null source leaves the file missing.</summary>
    public Place Script(string instancePath, string source, string kind = "Script", object vmPlan = null)
    {
        var file = instancePath.Replace(' ', '_') + ".lua";
        if (source != null) File.WriteAllText(Path.Combine(Root, "generated", "scripts", file), source);
        Instance(instancePath, kind);
        _scripts.Add(new { instancePath, scriptKind = kind, sourcePath = "res://generated/scripts/" + file, vmPlan = vmPlan ?? new { admission = "run" } });
        return this;
    }

    /// <summary>Writes the manifest and adds the VM to a new tree beside a camera and what the scene adds.</summary>
    public Place Start(Action<Window> scene = null, bool writeManifest = true)
    {
        if (writeManifest) File.WriteAllText(Path.Combine(Root, "generated", "ZoetropeManifest.json"), JsonSerializer.Serialize(new { instances = _instances, scripts = _scripts }));
        Console.SetOut(_output);
        Tree = new SceneTree();
        Tree.Root.AddChild(new Camera3D { Name = "Camera" });
        scene?.Invoke(Tree.Root);
        Vm = new ZoetropeLuaVM();
        Tree.Root.AddChild(Vm);
        Frames(1);
        return this;
    }

    public Place Run(double seconds) => Frames((int)Math.Round(seconds * 60));

    public Place Frames(int count)
    {
        for (var frame = 0; frame < count; frame++)
        {
            Tree.ProcessFrame(1.0 / 60.0);
            Clock += 1.0 / 60.0;
        }
        return this;
    }

    public string ReportPath => Path.Combine(Root, "user", "ZoetropeLuaVMReport.json");
    public JsonElement Report => JsonDocument.Parse(File.ReadAllText(ReportPath)).RootElement;

    /// <summary>The report's script rows as (instancePath, status, message).</summary>
    public (string Path, string Status, string Message)[] Rows => Report.GetProperty("scripts").EnumerateArray()
        .Select(row => (row.GetProperty("instancePath").GetString(), row.GetProperty("status").GetString(), row.GetProperty("message").GetString())).ToArray();

    public string StatusOf(string instancePath) => Rows.Last(row => row.Path == instancePath).Status;

    public Variant Summary(string key) => Vm.GetRuntimeSummary()[key];

    /// <summary>A world part as a game's scene holds it: a body with a box shape and the object's metas.</summary>
    public static RigidBody3D Part(string path, string className, Vector3 position, float size = 2)
    {
        var part = new RigidBody3D { Name = path[(path.LastIndexOf('.') + 1)..], Position = position };
        part.SetMeta("roblox_path", path);
        part.SetMeta("roblox_class", className);
        part.AddChild(new CollisionShape3D { Shape = new BoxShape3D { Size = Vector3.One * size } });
        return part;
    }

    /// <summary>The nodes of the tree, depth first.</summary>
    public IEnumerable<Node> Nodes(Node from = null)
    {
        from ??= Tree.Root;
        yield return from;
        foreach (var child in from.GetChildren())
            foreach (var node in Nodes(child))
                yield return node;
    }

    public T Node<T>(string name, Node from = null) where T : Node => Nodes(from).OfType<T>().First(node => node.Name.ToString() == name);

    /// <summary>The printed text of one script, without the VM's line prefix.</summary>
    public string[] PrintedBy(string instancePath) => PrintedLines.Where(line => line.StartsWith("[Zoetrope:" + instancePath + "] ")).Select(line => line[(line.IndexOf("] ") + 2)..]).ToArray();

    public void Dispose()
    {
        Console.SetOut(_console);
        try
        {
            Directory.Delete(Root, true);
        }
        catch (IOException)
        {
        }
    }
}
