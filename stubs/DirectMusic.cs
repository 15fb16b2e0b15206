// Stand-in for DirectMusic: the performance that loads sounds as segments, plays them (each play
// gives a state) and captures what it renders. It renders no sound: it keeps the segments' lengths,
// the states' start, position and tempo, and logs what reaches it; a capture is silence.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

internal struct IDirectMusicTool8
{
}

internal struct IDirectMusicTool
{
}

internal struct IDirectMusicGraph
{
}

internal struct IDirectMusicPerformance
{
}

internal struct _DMUS_PMSG
{
}

public static class Performance
{
	public static readonly List<string> Log = new List<string>();

	public static float Tempo = 120f;

	public static float MasterTempo = 1f;

	public static bool Initialized;

	private static readonly List<(string File, double LengthMs)> Segments = new List<(string, double)>();

	private static readonly List<(double LengthMs, double StartMs, Stopwatch Clock)> States = new List<(double, double, Stopwatch)>();

	private static Stopwatch capture;

	public static void Init(uint latency, uint period)
	{
		Initialized = true;
		Log.Add($"Init {latency} {period}");
	}

	public static int Load(string file)
	{
		byte[] header = new byte[44];
		if (!Initialized)
		{
			return 0;
		}
		try
		{
			using FileStream stream = File.OpenRead(file);
			stream.ReadExactly(header);
		}
		catch (Exception)
		{
			return 0;
		}
		Segments.Add((file, BitConverter.ToUInt32(header, 40) * 1000.0 / BitConverter.ToUInt32(header, 28)));
		Log.Add($"Load {Path.GetFileName(file)}");
		return Segments.Count;
	}

	public static void Unload(int segment)
	{
		if (segment != 0)
		{
			Log.Add($"Unload {Path.GetFileName(Segments[segment - 1].File)}");
		}
	}

	public static int Play(int segment, int volume, int startMs)
	{
		if (segment == 0)
		{
			return 0;
		}
		States.Add((Segments[segment - 1].LengthMs, startMs, Stopwatch.StartNew()));
		Log.Add($"Play {Path.GetFileName(Segments[segment - 1].File)} volume {volume} from {startMs}");
		return States.Count;
	}

	public static void Stop(int state)
	{
		if (IsPlaying(state))
		{
			States[state - 1].Clock.Stop();
			States[state - 1] = (0, States[state - 1].StartMs, States[state - 1].Clock);
			Log.Add($"Stop {state}");
		}
	}

	public static bool IsPlaying(int state)
	{
		return state != 0 && Position(state) < States[state - 1].LengthMs;
	}

	public static int Position(int state)
	{
		return (int)(States[state - 1].StartMs + States[state - 1].Clock.Elapsed.TotalMilliseconds);
	}

	public static void StartCapture()
	{
		capture = Stopwatch.StartNew();
		Log.Add("StartCapture");
	}

	public static byte[] StopCapture()
	{
		Log.Add("StopCapture");
		return new byte[(int)(capture.Elapsed.TotalSeconds * 44100) * 4];
	}
}
