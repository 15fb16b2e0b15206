// Stand-in for the DirectShow video window: it opens a video file that exists, runs, pauses,
// repaints and closes it, and logs each step. It shows no picture.
using System.Collections.Generic;
using System.IO;

public static class VideoWindow
{
	public static readonly List<string> Log = new List<string>();

	public static bool Running;

	public static bool Open(string file, bool encrypted)
	{
		Running = false;
		Log.Add($"Open {Path.GetFileName(file)} encrypted {encrypted}");
		return File.Exists(file);
	}

	public static void Run()
	{
		Running = true;
		Log.Add("Run");
	}

	public static void Pause()
	{
		Running = false;
		Log.Add("Pause");
	}

	public static void Repaint()
	{
		Log.Add("Repaint");
	}

	public static void Close()
	{
		Running = false;
		Log.Add("Close");
	}
}
