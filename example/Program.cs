// The host's part, as the Godot engine would play it: res:// is the place folder given, user:// a
// folder inside it; the scene is the root, a camera and the VM node; frames of 1/60 s run for the
// seconds given. Usage: dotnet run --project example -- example/place 5
using System;
using System.Globalization;
using System.IO;
using Godot;

var place = Path.GetFullPath(args.Length > 0 ? args[0] : "example/place");
var seconds = args.Length > 1 ? double.Parse(args[1], CultureInfo.InvariantCulture) : 5.0;
ProjectSettings.ResourcePath = place;
ProjectSettings.UserDataPath = Directory.CreateDirectory(Path.Combine(place, "user")).FullName;

var tree = new SceneTree();
tree.Root.AddChild(new Camera3D { Name = "Camera" });
var vm = new ZoetropeLuaVM();
tree.Root.AddChild(vm);
for (var frame = 0; frame < seconds * 60; frame++) tree.ProcessFrame(1.0 / 60.0);

GD.Print(Json.Stringify(vm.GetRuntimeSummary(), "  "));
GD.Print("Report: " + ProjectSettings.GlobalizePath("user://ZoetropeLuaVMReport.json"));
