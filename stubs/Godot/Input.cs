// A plain stand-in for the Godot engine's input, which cannot be had on this machine: the
// actions of project.godot's [input] section, pressed and released by the start program, and
// input events handed to every node's _Input in the next frame.
using System;
using System.Collections.Generic;
using System.IO;

namespace Godot
{
	public class InputEvent { }

	public class InputEventMouseMotion : InputEvent
	{
		public Vector2 ScreenRelative { get; set; }
	}

	public static class Input
	{
		public enum MouseModeEnum { Visible, Hidden, Captured }

		private static readonly HashSet<string> actions = ReadActions();
		// Each held action, with the frame in which its press is first seen.
		private static readonly Dictionary<string, ulong> pressed = new();
		private static readonly List<InputEvent> events = new();
		internal static ulong Frame;

		public static MouseModeEnum MouseMode { get; set; }

		// The project.godot nearest above the program's folder.
		private static HashSet<string> ReadActions()
		{
			for (DirectoryInfo? dir = new(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
			{
				string file = Path.Combine(dir.FullName, "project.godot");
				if (File.Exists(file))
				{
					HashSet<string> found = new();
					string section = "";
					foreach (string line in File.ReadLines(file))
					{
						if (line.StartsWith('['))
						{
							section = line;
						}
						else if (section == "[input]" && line.EndsWith("={"))
						{
							found.Add(line[..^2]);
						}
					}
					return found;
				}
			}
			throw new FileNotFoundException("No project.godot above " + AppContext.BaseDirectory);
		}

		private static bool Exists(StringName action)
		{
			if (actions.Contains(action.ToString()))
			{
				return true;
			}
			Console.Error.WriteLine($"ERROR: The InputMap action \"{action}\" doesn't exist.");
			return false;
		}

		public static void ActionPress(StringName action, float strength = 1)
		{
			if (Exists(action))
			{
				pressed.TryAdd(action.ToString(), Frame + 1);
			}
		}

		public static void ActionRelease(StringName action) => pressed.Remove(action.ToString());

		public static bool IsActionPressed(StringName action, bool exactMatch = false) =>
			Exists(action) && pressed.ContainsKey(action.ToString());

		// True in the first frame after the press only.
		public static bool IsActionJustPressed(StringName action, bool exactMatch = false) =>
			Exists(action) && pressed.TryGetValue(action.ToString(), out ulong frame) && frame == Frame;

		// Events are always handed on one by one here.
		public static void SetUseAccumulatedInput(bool enable) { }

		public static void ParseInputEvent(InputEvent @event) => events.Add(@event);

		internal static List<InputEvent> TakeEvents()
		{
			List<InputEvent> taken = new(events);
			events.Clear();
			return taken;
		}

		internal static void Reset()
		{
			pressed.Clear();
			events.Clear();
			Frame = 0;
		}
	}
}
