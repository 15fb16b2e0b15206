// Stand-in for key injection (SendInput): logs each key that would have been typed.
using System.Collections.Generic;

public static class Keyboard
{
	public static readonly List<string> Log = new List<string>();

	public static void Send(int code, bool down)
	{
		Log.Add($"Key {code} {(down ? "down" : "up")}");
	}
}
