/*
 * Runs up to two USB beam units whose state sits inside one global block, plus a WAV header
 * reader. OpenUnits opens each unit into an 840-byte record at +32, and its callback passes every
 * report to HandleUnitReport. CheckDevices reopens all units when the attached count changes, then
 * sends each one the values at +1748 and +1768. HandleUnitReport turns changed beam bits into key
 * presses or BeamOn/BeamOff calls through a 16-entry target map that InitializeGlobal fills.
 */
using System;
using System.Runtime.InteropServices;

internal partial class Module1
{
	internal static unsafe CGlobal* InitializeGlobal(CGlobal* glob)
	{
		ResetUsbController((CUsbCode*)((nint)glob + 32));
		ResetUsbController((CUsbCode*)((nint)glob + 872));
		// Sets the identity map: beam b of unit u drives target u*8+b, so unit 1 beam 3 uses entry
		// 11, which is target 11, still unit 1 beam 3.
		for (int index = 0; index < 16; index++)
		{
			*(int*)((nint)glob + 1816 + index * 4) = index;
		}
		return glob;
	}

	internal static unsafe void DeleteArray(void* p)
	{
		delete(p);
	}

	internal static unsafe CSegmentTool* InitializeSegmentTool(CSegmentTool* tool)
	{
		*(int*)((nint)tool + 8) = 1;
		return tool;
	}

	internal static unsafe void CopyMix(CMix* target, CMix* source)
	{
		Buffer.MemoryCopy(source, target, 1056, 1056);
	}

	internal static unsafe void AssignValueBox(std.ValueBox* target, std.ValueBox* source)
	{
		*target = *source;
	}

	internal static void ExitHandler()
	{
	}

	/// <summary>
	/// Opens each attached unit, at most two, into a unit record; with the units swapped (+1772)
	/// the last attached unit comes first.
	/// </summary>
	internal static unsafe void OpenUnits(CGlobal* glob)
	{
		int count = Math.Min(UsbUnits.Attached, 2);
		for (int unit = 0; unit < count; unit++)
		{
			// With swapping on and two units, record 0 opens unit 1 and record 1 opens unit 0.
			int index = *(byte*)((nint)glob + 1772) != 0 ? count - 1 - unit : unit;
			// The for variable is shared by every iteration, so the callback captures its own
			// copy. Otherwise every callback would see the final value of unit.
			int record = unit;
			nint address = (nint)glob;
			*(int*)((nint)glob + 32 + unit * 840 + 512) = UsbUnits.Open(index, report => HandleUnitReport((CGlobal*)address, record, report));
		}
		*(int*)((nint)glob + 1764) = count;
	}

	internal static unsafe void CloseUnit(CUsbCode* usb)
	{
		// A handle of 0 means the unit never opened. Clearing +516 makes the next report count
		// every set bit as changed.
		if (*(int*)((nint)usb + 512) != 0)
		{
			UsbUnits.Close(*(int*)((nint)usb + 512));
			*(int*)((nint)usb + 512) = 0;
			*(int*)((nint)usb + 516) = 0;
		}
	}

	internal static unsafe int CheckDevices(CGlobal* glob)
	{
		int count = *(int*)((nint)glob + 1764);
		if (Math.Min(UsbUnits.Attached, 2) != count)
		{
			for (int unit = 0; unit < count; unit++)
			{
				CloseUnit((CUsbCode*)((nint)glob + 32 + unit * 840));
			}
			OpenUnits(glob);
		}
		// Reads +1764 again because OpenUnits may have changed it.
		for (int unit = 0; unit < *(int*)((nint)glob + 1764); unit++)
		{
			UsbUnits.Display(*(int*)((nint)glob + 32 + unit * 840 + 512), *(int*)((nint)glob + 1748), *(int*)((nint)glob + 1768));
		}
		return *(int*)((nint)glob + 1764);
	}

	/// <summary>
	/// A unit's report: bits 0-7 beams blocked, bit 8 program up, bit 9 program down. Only what
	/// changed since the unit's last report counts.
	/// </summary>
	internal static unsafe void HandleUnitReport(CGlobal* glob, int unit, int report)
	{
		int* lastReport = (int*)((nint)glob + 32 + unit * 840 + 516);
		// Example: last report 0x101 and new report 0x201 give changed 0x300. Bit 9 was newly set,
		// so the counter drops; bit 8 was cleared, so it is ignored.
		int changed = report ^ *lastReport;
		*lastReport = report;
		_RTL_CRITICAL_SECTION* lockSection = (_RTL_CRITICAL_SECTION*)((nint)glob + 8);
		EnterCriticalSection(lockSection);
		if (changed != 0)
		{
			*(sbyte*)((nint)glob + 1774) = 1;
		}
		// Only a bit that has just become set counts, so holding a button steps the counter once.
		if ((changed & report & 0x100) != 0)
		{
			(*(int*)((nint)glob + 1756))++;
		}
		if ((changed & report & 0x200) != 0)
		{
			(*(int*)((nint)glob + 1756))--;
		}
		// The program pointer is read under the lock but used after the lock is released.
		CProgram* prog = *(CProgram**)((nint)glob + 4);
		LeaveCriticalSection(lockSection);
		// When +1773 is zero, beam changes are dropped, but the counter and the flag at +1774 are
		// still updated.
		if (*(byte*)((nint)glob + 1773) == 0)
		{
			return;
		}
		for (int beam = 0; beam < 8; beam++)
		{
			if ((changed & (1 << beam)) == 0)
			{
				continue;
			}
			int target = *(int*)((nint)glob + 1816 + (unit * 8 + beam) * 4);
			bool blocked = (report & (1 << beam)) != 0;
			// A nonzero first byte of the keystroke table sends beams to keys instead of the
			// program.
			if (*(byte*)((nint)glob + 1880) != 0)
			{
				SendKeystroke((CKeyStroker*)((nint)glob + 1880), (uint)(target / 8), (uint)(target % 8), blocked);
			}
			else if (prog != null && blocked)
			{
				BeamOn(prog, 0, target / 8, target % 8);
			}
			else if (prog != null)
			{
				BeamOff(prog, 0, target / 8, target % 8);
			}
		}
	}

	internal static unsafe void SendKeystroke(CKeyStroker* ks, uint nUnit, uint nBeam, bool bDown)
	{
		if (nUnit < 2u && nBeam < 8u)
		{
			// Entries are 12 bytes: the key code at +0 and the pressed flag at +4. Unit 1 beam 2
			// sits at 4+10*12 = 124.
			nint entry = (nint)ks + 4 + (nint)(nUnit * 8u + nBeam) * 12;
			if (*(int*)entry != 0)
			{
				Keyboard.Send(*(int*)entry, bDown);
				*(bool*)(entry + 4) = bDown;
			}
		}
	}

	internal static unsafe void ReleaseKeys(CKeyStroker* ks)
	{
		for (uint index = 0u; index < 16u; index++)
		{
			// Offset 8+index*12 is each entry's pressed flag, so only keys still down are
			// released.
			if (*(byte*)((nint)ks + 8 + (nint)index * 12) != 0)
			{
				SendKeystroke(ks, index / 8u, index % 8u, false);
			}
		}
	}

	/// <summary>
	/// Reads the head of a WAV file and walks its RIFF chunks: "fmt " fills +12, "data" gives its
	/// size at +4. The file stays open with its handle at +0; a file that cannot be opened leaves 0.
	/// </summary>
	internal static unsafe void ReadWaveFile(WaveAnal* wave, sbyte* strFileName)
	{
		// Clearing the size and format first leaves them zero if either chunk is missing.
		new Span<byte>((byte*)wave + 4, 24).Clear();
		void* handle = CreateFileA(strFileName, 0x80000000u, 1u, null, 3u, 0u, null);
		if (handle == (void*)-1)
		{
			*(int*)wave = 0;
			return;
		}
		*(int*)wave = (int)(nint)handle;
		byte* head = stackalloc byte[1024];
		uint read;
		ReadFile(handle, head, 1024u, &read, null);
		// Starts after the 12-byte RIFF header and pads odd chunk sizes, so size 17 advances 26
		// bytes. Only the first 1024 bytes are searched.
		for (uint chunk = 12u; chunk + 8u <= read; chunk += 8u + ((*(uint*)(head + chunk + 4) + 1u) & ~1u))
		{
			uint size = *(uint*)(head + chunk + 4);
			if (*(uint*)(head + chunk) == 0x20746D66u)
			{
				Buffer.MemoryCopy(head + chunk + 8, (byte*)wave + 12, 16, Math.Min(size, 16u));
			}
			else if (*(uint*)(head + chunk) == 0x61746164u)
			{
				*(uint*)((byte*)wave + 4) = size;
				return;
			}
		}
	}

	internal static unsafe double AnalyzeWaveFile(CGlobal* glob, string filePath)
	{
		WaveAnal wave = default;
		InitializeWaveAnal(&wave);
		IntPtr fileName = Marshal.StringToHGlobalAnsi(filePath);
		OpenWaveFile(&wave, (sbyte*)fileName);
		Marshal.FreeHGlobal(fileName);
		double seconds = GetWaveSampleRatio(&wave);
		CloseWaveFile(&wave);
		return seconds;
	}
}
