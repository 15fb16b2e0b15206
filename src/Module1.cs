/*
 * Static helpers in Module1 and two disposable classes, MProgram and MGlobal, read and write
 * native blocks at fixed byte offsets. MProgram owns one CProgram, allocated in its constructor
 * and counted in Module1.ProgramCount. Most of its methods either pass m_prog to a Module1 routine
 * or read a field directly, and the beam swap fields are guarded by the critical section at offset
 * 3120. MGlobal owns a CGlobal block and three 16-int arrays. Its program, counter, flag and
 * beam-map fields are changed under the critical section at offset 8. Both classes free their
 * native memory in Dispose or the finalizer and null their pointer, so their other methods must
 * not be called afterwards.
 */
using Microsoft.VisualC;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

internal partial class Module1
{
	/// <summary>
	/// Moves the row and column stored in data forward from the stored cursor up to now. The layout
	/// is row at offset 0, column at 4, cursor at 8 and tab size at 12. A tab size below 1 turns
	/// tracking off and leaves all three fields unchanged. The new row, column and cursor are
	/// written back only when the loop reaches now; an early return leaves the old values.
	/// </summary>
	internal static unsafe void AdvanceCursor(TiXmlParsingData* data, sbyte* now)
	{
		int tabSize = *(int*)((nint)data + 12);
		if (tabSize < 1)
		{
			return;
		}
		int row = *(int*)data;
		int col = *(int*)((nint)data + 4);
		sbyte* cursor = *(sbyte**)((nint)data + 8);
		while (cursor < now)
		{
			sbyte c = *cursor;
			if (c == 0)
			{
				// Never move past the terminating null; the position stays as it was.
				return;
			}
			if (c == 9)
			{
				cursor++;
				// A tab moves the column to the next multiple of tabSize. With tabSize 4, column 5
				// becomes (5/4+1)*4 = 8, and column 8 becomes 12.
				col = (col / tabSize + 1) * tabSize;
			}
			else if (c == 10)
			{
				row++;
				col = 0;
				cursor++;
				// A CR right after an LF is consumed with it, so LF CR counts as one row.
				if (*cursor == 13)
				{
					cursor++;
				}
			}
			else if (c == 13)
			{
				row++;
				col = 0;
				cursor++;
				// A lone CR ends a line, and CR LF also counts as only one row.
				if (*cursor == 10)
				{
					cursor++;
				}
			}
			else
			{
				cursor++;
				col++;
			}
		}
		*(int*)data = row;
		*(int*)((nint)data + 4) = col;
		*(sbyte**)((nint)data + 8) = cursor;
	}

	/// <summary>
	/// Returns a pointer to the first byte that is not whitespace, or to the terminating null if
	/// only whitespace remains. A null or empty input returns null rather than the input pointer.
	/// </summary>
	internal static unsafe sbyte* SkipWhitespace(sbyte* text)
	{
		if (text == null || *text == 0)
		{
			return null;
		}
		do
		{
			sbyte c = *text;
			if (c == 0)
			{
				break;
			}
			// The C runtime isspace decides most cases, and LF and CR are also tested explicitly.
			if (isspace(c) == 0 && c != 10 && c != 13)
			{
				break;
			}
			text++;
		}
		while (text != null);
		return text;
	}

	/// <summary>
	/// Reports whether the text at p begins with the whole null-terminated endTag. The first
	/// characters are compared ignoring case in both modes, and the rest follow ignoreCase. For
	/// example, p "&lt;!--x" with endTag "&lt;!--" returns true, but p "&lt;!" with endTag
	/// "&lt;!--" returns false.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool StartsWithText(sbyte* p, sbyte* endTag, [MarshalAs(UnmanagedType.U1)] bool ignoreCase)
	{
		if (p == null || *p == 0)
		{
			return false;
		}
		if (tolower(*p) != tolower(*endTag))
		{
			return false;
		}
		sbyte* cursor = p;
		if (ignoreCase)
		{
			while (*cursor != 0)
			{
				sbyte expected = *endTag;
				if (expected == 0)
				{
					return true;
				}
				if (tolower(*cursor) != tolower(expected))
				{
					break;
				}
				cursor++;
				endTag++;
			}
		}
		else
		{
			while (*cursor != 0)
			{
				sbyte expected = *endTag;
				if (expected == 0)
				{
					return true;
				}
				if (*cursor != expected)
				{
					break;
				}
				cursor++;
				endTag++;
			}
		}
		// Reached when p ends or a character differs. A mismatch leaves endTag on a non-null
		// character, so the result is true only if both strings ended together.
		return *endTag == 0;
	}

	/// <summary>
	/// Reads the int for nChannel from an array at offset 208 of the mix, so channel 2 reads offset
	/// 216. nChannel is used unchecked, so callers must keep it inside the array.
	/// </summary>
	internal static unsafe uint GetMixChannelValue(CMix* mix, int nChannel)
	{
		return (uint)(*(int*)(nChannel * 4 + (nint)mix + 208));
	}

	/// <summary>
	/// One flag byte per channel starts at offset 272, and any nonzero byte means true.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool GetMixChannelFlag(CMix* mix, int nChannel)
	{
		return *(byte*)((nint)mix + nChannel + 272) != 0;
	}

	/// <summary>
	/// The segment holds its beam pointer at offset 12 and its program pointer at offset 8.
	/// </summary>
	internal static unsafe CBeam* GetSegmentBeam(CSegment* segment)
	{
		return *(CBeam**)((nint)segment + 12);
	}

	internal static unsafe CProgram* GetSegmentProgram(CSegment* segment)
	{
		return *(CProgram**)((nint)segment + 8);
	}

	/// <summary>
	/// These return the same pointer unchanged; only the static type differs.
	/// </summary>
	internal static unsafe IDirectMusicTool8* ToTool8(IDirectMusicTool8* tool)
	{
		return tool;
	}

	internal static unsafe IDirectMusicTool* ToTool(IDirectMusicTool* tool)
	{
		return tool;
	}

	/// <summary>
	/// InterlockedIncrement raises the reference count at offset 8 atomically and returns the new
	/// count.
	/// </summary>
	internal static unsafe uint IncrementReference(CSegmentTool* tool)
	{
		return (uint)InterlockedIncrement((int*)((nint)tool + 8));
	}

	/// <summary>
	/// Accepts any graph, does nothing and returns 0.
	/// </summary>
	internal static unsafe int InitializeTool(CSegmentTool* tool, IDirectMusicGraph* pGraph)
	{
		return 0;
	}

	internal static unsafe int GetDeliveryType(CSegmentTool* tool, uint* pdwDeliveryType)
	{
		*pdwDeliveryType = 8u;
		return 0;
	}

	/// <summary>
	/// Reports five, the number of entries GetMediaTypes writes.
	/// </summary>
	internal static unsafe int GetMediaTypeCount(CSegmentTool* tool, uint* pdwNumElements)
	{
		*pdwNumElements = 5u;
		return 0;
	}

	/// <summary>
	/// Fills the first five entries of the array that padwMediaTypes points at, ending with 0.
	/// dwNumElements is not read, so the array must hold at least five entries.
	/// </summary>
	internal static unsafe int GetMediaTypes(CSegmentTool* tool, uint** padwMediaTypes, uint dwNumElements)
	{
		uint* mediaTypes = *padwMediaTypes;
		mediaTypes[0] = 12u;
		mediaTypes[1] = 1u;
		mediaTypes[2] = 7u;
		mediaTypes[3] = 5u;
		mediaTypes[4] = 0u;
		return 0;
	}

	/// <summary>
	/// Allocates a new 1152-byte tool. It copies the int fields at 12 through 24, the byte at 1084,
	/// the mix at offset 28 through CopyMix, and the field at 4. The reference count at 8 is not
	/// copied, so the copy keeps the value InitializeSegmentTool gave it.
	/// </summary>
	internal static unsafe int CloneTool(CSegmentTool* tool, IDirectMusicTool** ppTool)
	{
		CSegmentTool* copy;
		CSegmentTool* memory = (CSegmentTool*)@new(1152u);
		bool constructed = false;
		try
		{
			if (memory != null)
			{
				copy = InitializeSegmentTool(memory);
			}
			else
			{
				copy = null;
			}
			constructed = true;
		}
		finally
		{
			// The memory is freed only if construction threw, so nothing leaks when
			// InitializeSegmentTool fails.
			if (!constructed)
			{
				delete(memory);
			}
		}
		// A null allocation returns the nonzero error code and leaves *ppTool unwritten.
		if (copy == null)
		{
			return -2147467259;
		}
		*(int*)((nint)copy + 12) = *(int*)((nint)tool + 12);
		*(int*)((nint)copy + 16) = *(int*)((nint)tool + 16);
		*(int*)((nint)copy + 20) = *(int*)((nint)tool + 20);
		*(int*)((nint)copy + 24) = *(int*)((nint)tool + 24);
		*(byte*)((nint)copy + 1084) = *(byte*)((nint)tool + 1084);
		CopyMix((CMix*)((nint)copy + 28), (CMix*)((nint)tool + 28));
		*(int*)((nint)copy + 4) = *(int*)((nint)tool + 4);
		*ppTool = (IDirectMusicTool*)copy;
		return 0;
	}

	/// <summary>
	/// Channel volumes form a 16-entry int table at offset 1088, so channel 3 reads offset 1100.
	/// Channel 16 or higher returns 0.
	/// </summary>
	internal static unsafe int GetChannelVolume(CSegmentTool* tool, uint dwChannel)
	{
		if (dwChannel < 16u)
		{
			return *(int*)((int)(dwChannel * 4u) + (nint)tool + 1088);
		}
		return 0;
	}

	/// <summary>
	/// This is the same field at offset 12 that CloneTool copies first.
	/// </summary>
	internal static unsafe void SetSegmentVolume(CSegmentTool* tool, int lVolume)
	{
		*(int*)((nint)tool + 12) = lVolume;
	}

	/// <summary>
	/// Ignores the message and returns 0.
	/// </summary>
	internal static unsafe int ProcessPmsg(CSegmentTool* tool, IDirectMusicPerformance* pPerf, _DMUS_PMSG* pPMSG, long rtTime)
	{
		return 0;
	}

	internal static void NoOperationOne()
	{
	}

	internal static void NoOperationTwo()
	{
	}

	/// <summary>
	/// Registers ExitHandler through _atexit_m.
	/// </summary>
	internal static unsafe void RegisterExitHandler()
	{
		_atexit_m(&ExitHandler);
	}

	/// <summary>
	/// Clears the int at offset 512 and returns the same pointer so the call can be chained.
	/// </summary>
	internal static unsafe CUsbCode* ResetUsbController(CUsbCode* controller)
	{
		*(int*)((nint)controller + 512) = 0;
		return controller;
	}

	/// <summary>
	/// This and FormatMessage forward unchanged to the ANSI functions MessageBoxA and
	/// FormatMessageA.
	/// </summary>
	internal static unsafe int MessageBox(HWND__* hWnd, sbyte* lpText, sbyte* lpCaption, uint uType)
	{
		return MessageBoxA(hWnd, lpText, lpCaption, uType);
	}

	internal static unsafe uint FormatMessage(uint dwFlags, void* lpSource, uint dwMessageId, uint dwLanguageId, sbyte* lpBuffer, uint nSize, sbyte** Arguments)
	{
		return FormatMessageA(dwFlags, lpSource, dwMessageId, dwLanguageId, lpBuffer, nSize, Arguments);
	}

	/// <summary>
	/// Zeroing the handle at offset 0 makes CloseWaveFile skip closing and GetWaveSampleRatio
	/// return 0.0.
	/// </summary>
	internal static unsafe WaveAnal* InitializeWaveAnal(WaveAnal* wave)
	{
		*(int*)wave = 0;
		return wave;
	}

	/// <summary>
	/// The result of ReadWaveFile is discarded, and the same wave pointer is returned.
	/// </summary>
	internal static unsafe WaveAnal* OpenWaveFile(WaveAnal* wave, sbyte* strFileName)
	{
		ReadWaveFile(wave, strFileName);
		return wave;
	}

	/// <summary>
	/// Closes the 32-bit handle from offset 0 only when it is nonzero.
	/// </summary>
	internal static unsafe void CloseWaveFile(WaveAnal* wave)
	{
		uint handle = (uint)(*(int*)wave);
		if (handle != 0u)
		{
			CloseHandle((void*)handle);
		}
	}

	/// <summary>
	/// Divides the unsigned field at offset 4 by the unsigned field at offset 20. For example, 1000
	/// and 250 give 4.0.
	/// </summary>
	internal static unsafe double GetWaveSampleRatio(WaveAnal* wave)
	{
		if (*(int*)wave == 0)
		{
			return 0.0;
		}
		return (double)(uint)(*(int*)((nint)wave + 4)) / (double)(uint)(*(int*)((nint)wave + 20));
	}
}

namespace std
{
	[MiscellaneousBits(64)]
	[DebugInfoInPDB]
	[NativeCppClass]
	internal struct ValueBox
	{
		/// <summary>
		/// Passes both pointers on to Module1.AssignValueBox.
		/// </summary>
		public static unsafe void CopyAssign(ValueBox* target, ValueBox* source)
		{
			Module1.AssignValueBox(target, source);
		}
	}

	[MiscellaneousBits(64)]
	[NativeCppClass]
	[DebugInfoInPDB]
	internal struct ValueCell
	{
		/// <summary>
		/// The body is empty, so the target is left as it was; AssignSlot below behaves the same.
		/// </summary>
		public static unsafe void AssignCell(ValueCell* target, ValueCell* source)
		{
		}
	}

	[DebugInfoInPDB]
	[MiscellaneousBits(64)]
	[NativeCppClass]
	internal struct ValueSlot
	{
		public static unsafe void AssignSlot(ValueSlot* target, ValueSlot* source)
		{
		}
	}
}

namespace HB_BackEnd
{
	public class MProgram : IDisposable
	{
		/// <summary>
		/// Public so that MGlobal.SetActiveProgram can read the native pointer; it is null after
		/// disposal.
		/// </summary>
		public unsafe CProgram* m_prog;

		private string m_strCollectionEnumPatchName;

		private uint m_dwCollectionEnumPatch;

		/// <summary>
		/// Allocates and initializes a 4024-byte block and increments the shared
		/// Module1.ProgramCount, which disposal decrements again.
		/// </summary>
		public unsafe MProgram()
		{
			m_prog = Module1.InitializeProgram((CProgram*)Module1.@new(4024u));
			Module1.ProgramCount++;
		}

		/// <summary>
		/// Runs through Dispose(false), which reaches FinalizeProgram.
		/// </summary>
		~MProgram()
		{
			Dispose(false);
		}

		/// <summary>
		/// Frees the native program and decrements the shared counter Module1.ProgramCount. Setting
		/// m_prog to null makes repeated calls do nothing.
		/// </summary>
		private unsafe void DestroyProgram()
		{
			CProgram* prog = m_prog;
			if (prog != null)
			{
				Module1.ReleaseProgram(prog);
				// The lock at 3120 is deleted after ReleaseProgram and before the block is freed;
				// SetSwappedBeams and EnableSwapping depend on this lock.
				Module1.DeleteCriticalSection((_RTL_CRITICAL_SECTION*)((nint)prog + 3120));
				Module1.ProgramCount--;
				Module1.delete(prog);
				m_prog = null;
			}
		}

		/// <summary>
		/// Performs the same steps as DestroyProgram, reached from the finalizer path.
		/// </summary>
		private unsafe void FinalizeProgram()
		{
			CProgram* prog = m_prog;
			if (prog != null)
			{
				Module1.ReleaseProgram(prog);
				Module1.DeleteCriticalSection((_RTL_CRITICAL_SECTION*)((nint)prog + 3120));
				Module1.ProgramCount--;
				Module1.delete(prog);
				m_prog = null;
			}
		}

		/// <summary>
		/// Both names become ANSI copies in unmanaged memory that are freed as soon as LoadProgram
		/// returns, so native code must not keep those pointers.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool Load(string sFullName, string sRelName)
		{
			IntPtr fullName = Marshal.StringToHGlobalAnsi(sFullName);
			IntPtr relName = Marshal.StringToHGlobalAnsi(sRelName);
			bool loaded = Module1.LoadProgram(m_prog, (sbyte*)fullName, (sbyte*)relName);
			Marshal.FreeHGlobal(fullName);
			Marshal.FreeHGlobal(relName);
			return loaded;
		}

		public unsafe void InitAudio(uint nLatency, uint nPeriod)
		{
			Module1.InitAudio(m_prog, nLatency, nPeriod);
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool Install()
		{
			return Module1.InstallProgram(m_prog);
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool Uninstall()
		{
			return Module1.UninstallProgram(m_prog);
		}

		/// <summary>
		/// Copies the null-terminated ANSI text at offset 1524; GetDirName reads offset 2304 the
		/// same way.
		/// </summary>
		public unsafe string GetName()
		{
			return new string((sbyte*)((nint)m_prog + 1524));
		}

		public unsafe string GetDirName()
		{
			return new string((sbyte*)((nint)m_prog + 2304));
		}

		/// <summary>
		/// A missing beam gives an empty string; otherwise the name is at offset 768 of the beam.
		/// </summary>
		public unsafe string GetBeamName(int nUnit, int nBeam)
		{
			CBeam* beam = Module1.GetBeam(m_prog, (uint)nUnit, (uint)nBeam, 0u);
			if (beam != null)
			{
				return new string((sbyte*)((nint)beam + 768));
			}
			return string.Empty;
		}

		/// <summary>
		/// Reads the ID at offset 396 of the beam, or 0 when GetBeam returns null.
		/// </summary>
		public unsafe uint GetBeamID(int nUnit, int nBeam)
		{
			CBeam* beam = Module1.GetBeam(m_prog, (uint)nUnit, (uint)nBeam, 0u);
			if (beam != null)
			{
				return (uint)(*(int*)((nint)beam + 396));
			}
			return 0u;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool Editing()
		{
			return *(byte*)((nint)m_prog + 1106) != 0;
		}

		public unsafe void SetEditing([MarshalAs(UnmanagedType.U1)] bool bEditing)
		{
			*(bool*)((nint)m_prog + 1106) = bEditing;
		}

		public unsafe float GetTempo()
		{
			return *(float*)((nint)m_prog + 2564);
		}

		public unsafe void SetMasterTempo(float fTempo)
		{
			Module1.SetMasterTempo(m_prog, fTempo);
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool UseTempo()
		{
			return *(byte*)((nint)m_prog + 2576) != 0;
		}

		/// <summary>
		/// SetVolume and GetVolume share offset 2580, while the master volume at 2584 is a separate
		/// field.
		/// </summary>
		public unsafe void SetVolume(int nVolume)
		{
			*(int*)((nint)m_prog + 2580) = nVolume;
		}

		public unsafe int GetMasterVolume()
		{
			return *(int*)((nint)m_prog + 2584);
		}

		public unsafe int GetVolume()
		{
			return *(int*)((nint)m_prog + 2580);
		}

		/// <summary>
		/// When the swap byte at offset 8 is set, units 0 and 1 trade places. Beam 8 always maps to
		/// unit 0, and other beams from 9 up or units from 2 up are ignored. The byte offset is
		/// ((unit+34)*9+nBeam)*4, so unit 1 beam 3 gives (315+3)*4 = 1272, and unit 0 beam 8 gives
		/// 1256.
		/// </summary>
		public unsafe void SetBeamVolume(int nUnit, int nBeam, int nVolume)
		{
			int unit = nUnit;
			CProgram* prog = m_prog;
			if (*(byte*)((nint)prog + 8) != 0)
			{
				unit = 1 - nUnit;
			}
			if (nBeam == 8)
			{
				unit = 0;
			}
			else if (nBeam >= 9 || unit >= 2)
			{
				return;
			}
			*(int*)(((unit + 34) * 9 + nBeam) * 4 + (nint)prog) = nVolume;
		}

		/// <summary>
		/// Uses the same unit mapping and offset formula as SetBeamVolume, and returns 0 where that
		/// method would ignore the write.
		/// </summary>
		public unsafe int GetBeamVolume(int nUnit, int nBeam)
		{
			int unit = nUnit;
			CProgram* prog = m_prog;
			if (*(byte*)((nint)prog + 8) != 0)
			{
				unit = 1 - nUnit;
			}
			if (nBeam == 8)
			{
				unit = 0;
			}
			else if (nBeam >= 9 || unit >= 2)
			{
				return 0;
			}
			return *(int*)(((unit + 34) * 9 + nBeam) * 4 + (nint)prog);
		}

		public unsafe float GetNominalTempoBPM()
		{
			return Module1.GetNominalTempoBPM(m_prog);
		}

		/// <summary>
		/// Clamps the tempo to the range 20 to 999, so 10 becomes 20, 1200 becomes 999, and 120
		/// stays. The result is stored at 2572 and then passed to PlayTempo.
		/// </summary>
		public unsafe void SetNominalTempoBPM(float fTempoBPM)
		{
			float tempo = fTempoBPM;
			CProgram* prog = m_prog;
			if (fTempoBPM < 20f)
			{
				tempo = 20f;
			}
			else if (fTempoBPM > 999f)
			{
				tempo = 999f;
			}
			*(float*)((nint)prog + 2572) = tempo;
			Module1.PlayTempo(prog, tempo);
		}

		/// <summary>
		/// True when offset 2572 is nonzero; any value SetNominalTempoBPM stores there is at least
		/// 20.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool NominalTempoEnabled()
		{
			return *(float*)((nint)m_prog + 2572) != 0f;
		}

		public unsafe float GetTempoBPM()
		{
			return Module1.GetTempoBPM(m_prog);
		}

		public unsafe void SetTempoBPM(float fTempoBPM)
		{
			Module1.SetTempoBPM(m_prog, fTempoBPM);
		}

		public unsafe void PlayTempo(float fTempoBPM)
		{
			Module1.PlayTempo(m_prog, fTempoBPM);
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool IsBeamPlaying(int nUnit, int nBeam)
		{
			return Module1.IsBeamPlaying(m_prog, (uint)nUnit, (uint)nBeam);
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool BeamPlaying(int nUnit, int nBeam)
		{
			return Module1.BeamPlaying(m_prog, (uint)nUnit, (uint)nBeam);
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool IsBeamBlocked(int nUnit, int nBeam)
		{
			return Module1.IsBeamBlocked(m_prog, (uint)nUnit, (uint)nBeam);
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool BeamOn(int nSource, int nUnit, int nBeam)
		{
			return Module1.BeamOn(m_prog, nSource, nUnit, nBeam);
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool BeamOff(int nSource, int nUnit, int nBeam)
		{
			return Module1.BeamOff(m_prog, nSource, nUnit, nBeam);
		}

		/// <summary>
		/// ptrBeam is a 32-bit value; zero returns false without calling into Module1.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool BeamBeamOn(uint ptrBeam, int nSource)
		{
			if (ptrBeam == 0u)
			{
				return false;
			}
			return Module1.BeamBeamOn(ptrBeam, nSource);
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool BeamBeamOff(uint ptrBeam, int nSource)
		{
			if (ptrBeam == 0u)
			{
				return false;
			}
			return Module1.BeamBeamOff(ptrBeam, nSource);
		}

		/// <summary>
		/// The byte at offset 8 is the swap flag that the beam volume methods read.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool AreBeamsSwapped()
		{
			return *(byte*)((nint)m_prog + 8) != 0;
		}

		/// <summary>
		/// Under the lock at 3120, the flag at 8 changes only while byte 9, which EnableSwapping
		/// sets, is nonzero. Byte 10 is then set to 1; when swapping is disabled, nothing is
		/// written.
		/// </summary>
		public unsafe void SetSwappedBeams([MarshalAs(UnmanagedType.U1)] bool bSwapped)
		{
			CProgram* prog = m_prog;
			_RTL_CRITICAL_SECTION* lockSection = (_RTL_CRITICAL_SECTION*)((nint)prog + 3120);
			Module1.EnterCriticalSection(lockSection);
			if (*(byte*)((nint)prog + 9) != 0)
			{
				*(bool*)((nint)prog + 8) = bSwapped;
				*(sbyte*)((nint)prog + 10) = 1;
			}
			Module1.LeaveCriticalSection(lockSection);
		}

		public unsafe void EnableSwapping([MarshalAs(UnmanagedType.U1)] bool bEnable)
		{
			CProgram* prog = m_prog;
			_RTL_CRITICAL_SECTION* lockSection = (_RTL_CRITICAL_SECTION*)((nint)prog + 3120);
			Module1.EnterCriticalSection(lockSection);
			*(bool*)((nint)prog + 9) = bEnable;
			Module1.LeaveCriticalSection(lockSection);
		}

		public unsafe void Activate([MarshalAs(UnmanagedType.U1)] bool blnActivateVideo)
		{
			Module1.ActivateProgram(m_prog, blnActivateVideo);
		}

		public unsafe void Deactivate([MarshalAs(UnmanagedType.U1)] bool blnDeactivateVideo)
		{
			Module1.DeactivateProgram(m_prog, blnDeactivateVideo);
		}

		public unsafe void ActivateVideo()
		{
			Module1.ActivateVideo(m_prog);
		}

		public unsafe void DeactivateVideo()
		{
			Module1.DeactivateVideo(m_prog);
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool VideoEncrypted()
		{
			return *(byte*)((nint)m_prog + 3696) != 0;
		}

		public unsafe void SetVideoEncrypted([MarshalAs(UnmanagedType.U1)] bool bEncrypted)
		{
			*(bool*)((nint)m_prog + 3696) = bEncrypted;
		}

		public unsafe uint GetRecordState()
		{
			return (uint)(*(int*)((nint)m_prog + 3708));
		}

		public unsafe void StopRecording()
		{
			Module1.StopRecording(m_prog);
		}

		public unsafe void DoRecord()
		{
			Module1.DoRecord(m_prog);
		}

		public unsafe void StartPlayback()
		{
			Module1.StartPlayback(m_prog);
		}

		public unsafe void StopPlayback()
		{
			Module1.StopPlayback(m_prog);
		}

		/// <summary>
		/// The record file name buffer is at 3760, and a null first byte means no file.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool HaveRecordFile()
		{
			return *(sbyte*)((nint)m_prog + 3760) != 0;
		}

		public unsafe string GetRecordFileName()
		{
			CProgram* prog = m_prog;
			if (*(sbyte*)((nint)prog + 3760) != 0)
			{
				return new string((sbyte*)((nint)prog + 3760));
			}
			return string.Empty;
		}

		public unsafe int PauseSong([MarshalAs(UnmanagedType.U1)] bool bStop)
		{
			return Module1.PauseSong(m_prog, bStop);
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool ContinueSong(int nPosition)
		{
			return Module1.ContinueSong(m_prog, nPosition);
		}

		/// <summary>
		/// Always passes 0 as the second argument.
		/// </summary>
		public unsafe void StopSong()
		{
			Module1.StopSong(m_prog, 0);
		}

		public unsafe int GetPreferredVideoWidth()
		{
			return *(int*)((nint)m_prog + 3688);
		}

		public unsafe int GetPreferredVideoHeight()
		{
			return *(int*)((nint)m_prog + 3692);
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool HasVideo()
		{
			return *(sbyte*)((nint)m_prog + 3148) != 0;
		}

		public unsafe void PreRoll()
		{
			Module1.PreRoll(m_prog);
		}

		public unsafe void RefreshVideo()
		{
			Module1.RefreshVideo(m_prog);
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool VideoPlaying()
		{
			return Module1.VideoPlaying(m_prog);
		}

		/// <summary>
		/// Both branches perform identical release steps.
		/// </summary>
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (disposing)
			{
				DestroyProgram();
			}
			else
			{
				FinalizeProgram();
			}
		}

		/// <summary>
		/// Suppressing finalization stops the finalizer from running the release path a second
		/// time.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}

namespace HB_BackEnd
{
	public class MGlobal : IDisposable
	{
		private unsafe CGlobal* m_Glob;

		private int m_nTempo;

		private unsafe int* m_nPatch;

		private unsafe int* m_nVolume;

		private unsafe int* m_nPan;

		/// <summary>
		/// Allocates a 2080-byte global block and three 64-byte arrays of 16 ints each;
		/// FinalizeGlobal frees all of them.
		/// </summary>
		public unsafe MGlobal()
		{
			m_Glob = Module1.InitializeGlobal((CGlobal*)Module1.@new(2080u));
			m_nPatch = (int*)Module1.@new(64u);
			m_nVolume = (int*)Module1.@new(64u);
			m_nPan = (int*)Module1.@new(64u);
		}

		~MGlobal()
		{
			Dispose(false);
		}

		/// <summary>
		/// Every unit is closed by CloseUnit before the lock and the global block are freed. After
		/// that the three arrays are released with DeleteArray.
		/// </summary>
		private unsafe void FinalizeGlobal()
		{
			CGlobal* glob = m_Glob;
			if (glob != null)
			{
				CUsbCode* device = (CUsbCode*)((nint)glob + 32);
				// Units are 840-byte blocks starting at offset 32, and the count is at 1764, so a
				// count of 2 closes the units at 32 and 872.
				for (uint index = 0u; index < *(uint*)((nint)glob + 1764); index++)
				{
					Module1.CloseUnit(device);
					device = (CUsbCode*)((nint)device + 840);
				}
				if (*(int*)glob != 0)
				{
					*(int*)glob = 0;
				}
				Module1.DeleteCriticalSection((_RTL_CRITICAL_SECTION*)((nint)glob + 8));
				Module1.delete(glob);
				m_Glob = null;
				Module1.DeleteArray(m_nPatch);
				Module1.DeleteArray(m_nVolume);
				Module1.DeleteArray(m_nPan);
			}
		}

		/// <summary>
		/// Releases held keys through the key stroker at 1880 but frees nothing.
		/// </summary>
		public unsafe void Close()
		{
			Module1.ReleaseKeys((CKeyStroker*)((nint)m_Glob + 1880));
		}

		public unsafe double GetWaveFileLengthSeconds(string filePath)
		{
			return Module1.AnalyzeWaveFile(m_Glob, filePath);
		}

		public unsafe void SetUnitSwap([MarshalAs(UnmanagedType.U1)] bool bSwap)
		{
			CGlobal* glob = m_Glob;
			// Runs only when the swap setting actually changes. Each connected unit is then
			// closed by CloseUnit before OpenUnits runs.
			if ((bSwap ? 1 : 0) != *(byte*)((nint)glob + 1772))
			{
				*(bool*)((nint)glob + 1772) = bSwap;
				CUsbCode* device = (CUsbCode*)((nint)glob + 32);
				for (uint index = 0u; index < *(uint*)((nint)glob + 1764); index++)
				{
					Module1.CloseUnit(device);
					device = (CUsbCode*)((nint)device + 840);
				}
				// OpenUnits is called after the swap byte at 1772 is written and every unit has
				// been closed.
				Module1.OpenUnits(glob);
			}
		}

		public unsafe void Activate([MarshalAs(UnmanagedType.U1)] bool bActivate)
		{
			*(bool*)((nint)m_Glob + 1773) = bActivate;
		}

		/// <summary>
		/// A null mProg clears the active program. The pointer is borrowed: MGlobal stores it but
		/// never frees it.
		/// </summary>
		public unsafe void SetActiveProgram(MProgram mProg, int nProgram)
		{
			CProgram* prog;
			if (mProg != null)
			{
				prog = mProg.m_prog;
			}
			else
			{
				prog = null;
			}
			CGlobal* glob = m_Glob;
			_RTL_CRITICAL_SECTION* lockSection = (_RTL_CRITICAL_SECTION*)((nint)glob + 8);
			// The pointer and the number are written under one lock, so code that reads them under
			// the same lock sees a matching pair.
			Module1.EnterCriticalSection(lockSection);
			*(CProgram**)((nint)glob + 4) = prog;
			*(int*)((nint)glob + 1768) = nProgram;
			Module1.LeaveCriticalSection(lockSection);
			// The key stroker is turned on only when a program is set and the system is not
			// activated. Otherwise ReleaseKeys runs and the key stroker is turned off.
			if (*(CProgram**)((nint)glob + 4) != null && *(byte*)((nint)glob + 2076) == 0)
			{
				*(sbyte*)((nint)glob + 1880) = 1;
			}
			else
			{
				CKeyStroker* keyStroker = (CKeyStroker*)((nint)glob + 1880);
				Module1.ReleaseKeys(keyStroker);
				*(sbyte*)keyStroker = 0;
			}
		}

		public unsafe void SetProgramNumber(int nProgram)
		{
			CGlobal* glob = m_Glob;
			_RTL_CRITICAL_SECTION* lockSection = (_RTL_CRITICAL_SECTION*)((nint)glob + 8);
			Module1.EnterCriticalSection(lockSection);
			*(int*)((nint)glob + 1768) = nProgram;
			Module1.LeaveCriticalSection(lockSection);
		}

		public unsafe int CheckDevices()
		{
			return Module1.CheckDevices(m_Glob);
		}

		/// <summary>
		/// The LED mode is written to 1748 without taking the lock.
		/// </summary>
		public unsafe void SetLEDDisplay(int nLEDMode)
		{
			*(int*)((nint)m_Glob + 1748) = nLEDMode;
		}

		/// <summary>
		/// Returns the count at 1756 and zeroes it in one locked step, so a second call returns 0
		/// unless the count rose in between.
		/// </summary>
		public unsafe int ReadProgramIncrement()
		{
			CGlobal* glob = m_Glob;
			_RTL_CRITICAL_SECTION* lockSection = (_RTL_CRITICAL_SECTION*)((nint)glob + 8);
			Module1.EnterCriticalSection(lockSection);
			int increment = *(int*)((nint)glob + 1756);
			*(int*)((nint)glob + 1756) = 0;
			Module1.LeaveCriticalSection(lockSection);
			return increment;
		}

		/// <summary>
		/// Works the same way for the flag byte at 1774: it is read and cleared under the lock.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool TouchedControls()
		{
			CGlobal* glob = m_Glob;
			_RTL_CRITICAL_SECTION* lockSection = (_RTL_CRITICAL_SECTION*)((nint)glob + 8);
			Module1.EnterCriticalSection(lockSection);
			bool touched = *(byte*)((nint)glob + 1774) != 0;
			*(sbyte*)((nint)glob + 1774) = 0;
			Module1.LeaveCriticalSection(lockSection);
			return touched;
		}

		/// <summary>
		/// map must hold at least 16 ints, and any extra entries are ignored. The values are staged
		/// in an unmanaged buffer, then copied to offset 1816 under the lock.
		/// </summary>
		public unsafe void SetBeamMap(int[] map)
		{
			IntPtr buffer = Marshal.AllocHGlobal(64);
			Marshal.Copy(map, 0, buffer, 16);
			int* values = (int*)buffer;
			CGlobal* glob = m_Glob;
			_RTL_CRITICAL_SECTION* lockSection = (_RTL_CRITICAL_SECTION*)((nint)glob + 8);
			Module1.EnterCriticalSection(lockSection);
			int index = 0;
			int* target = (int*)((nint)glob + 1816);
			do
			{
				*target = values[index];
				index++;
				target++;
			}
			while (index < 16);
			Module1.LeaveCriticalSection(lockSection);
			Marshal.FreeHGlobal(buffer);
		}

		/// <summary>
		/// The uint casts also reject negative values. Entries are 12 bytes apart, so unit 0 beam 0
		/// is at 157*12 = 1884, and unit 1 beam 7 is at 172*12 = 2064.
		/// </summary>
		public unsafe int GetBeamKeystroke(int nUnit, int nBeam)
		{
			if ((uint)nUnit < 2u && (uint)nBeam < 8u)
			{
				return *(int*)((nUnit * 8 + nBeam + 157) * 12 + (nint)m_Glob);
			}
			return 0;
		}

		public unsafe void SetBeamKeystroke(int nUnit, int nBeam, int nCode)
		{
			if ((uint)nUnit < 2u && (uint)nBeam < 8u)
			{
				*(int*)((nUnit * 8 + nBeam + 157) * 12 + (nint)m_Glob) = nCode;
			}
		}

		/// <summary>
		/// Unit and beam are cast to uint and forwarded without the range check used by
		/// GetBeamKeystroke.
		/// </summary>
		public unsafe void SendKeystroke(int nUnit, int nBeam, [MarshalAs(UnmanagedType.U1)] bool bDown)
		{
			Module1.SendKeystroke((CKeyStroker*)((nint)m_Glob + 1880), (uint)nUnit, (uint)nBeam, bDown);
		}

		/// <summary>
		/// Writes the activated byte at 2076 first, so the key stroker decision below uses the new
		/// value.
		/// </summary>
		public unsafe void SetActivated([MarshalAs(UnmanagedType.U1)] bool bActive)
		{
			CGlobal* glob = m_Glob;
			*(bool*)((nint)glob + 2076) = bActive;
			// This mirrors SetActiveProgram's rule: the key stroker runs only
			// while a program is set and the system is inactive.
			if (*(int*)((nint)glob + 4) != 0 && !bActive)
			{
				*(sbyte*)((nint)glob + 1880) = 1;
			}
			else
			{
				CKeyStroker* keyStroker = (CKeyStroker*)((nint)glob + 1880);
				Module1.ReleaseKeys(keyStroker);
				*(sbyte*)keyStroker = 0;
			}
		}

		/// <summary>
		/// Both branches release the native memory in the same way.
		/// </summary>
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			FinalizeGlobal();
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
