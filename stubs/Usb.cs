// Stand-in for the USB beam units. The host says how many units are plugged in (Attached) and
// sends a unit's report (bits 0-7 beams blocked, bit 8 program up, bit 9 program down) with Report,
// which reaches the handler of the open unit. What a unit is told to show is logged.
using System;
using System.Collections.Generic;

public static class UsbUnits
{
	public static readonly List<string> Log = new List<string>();

	public static int Attached;

	private static readonly Dictionary<int, Action<int>> Handlers = new Dictionary<int, Action<int>>();

	public static int Open(int index, Action<int> handler)
	{
		if (index >= Attached)
		{
			return 0;
		}
		Handlers[index + 1] = handler;
		Log.Add($"Open unit {index}");
		return index + 1;
	}

	public static void Close(int handle)
	{
		Handlers.Remove(handle);
		Log.Add($"Close unit {handle - 1}");
	}

	public static void Display(int handle, int mode, int number)
	{
		Log.Add($"Display unit {handle - 1} mode {mode} program {number}");
	}

	public static void Report(int index, int report)
	{
		if (Handlers.TryGetValue(index + 1, out Action<int> handler))
		{
			handler(report);
		}
	}
}
