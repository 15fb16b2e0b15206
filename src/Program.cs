/*
 * Implements the program side of the back end on raw memory, with every field at a fixed byte
 * offset. A program block holds flags, 18 beam pointer slots, per-slot volumes, texts, tempo,
 * volumes, a lock and the record state, and each beam points back to its program. LoadProgram
 * fills these from XML and creates beams through GetBeam. InstallProgram loads the song and beam
 * sounds as Performance segments, after which BeamOn and BeamOff track holds per source and start
 * sounds. Beams also get ids from a shared registry. ReleaseProgram undoes install, video and
 * beams.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml.Linq;

internal partial class Module1
{
	internal static int ProgramCount;

	/// <summary>
	/// Beam registry: a beam's id is its index here plus one, so 0 never names a beam. A released
	/// beam leaves a zero entry rather than being removed, so later ids stay stable and none is
	/// reused.
	/// </summary>
	private static readonly List<nint> Beams = new List<nint>();

	/// <summary>
	/// Defaults: flag byte 9 set, 100 percent for each of the 18 beam volumes at +1224, master
	/// tempo 1, and 100 for both volumes at +2580 and +2584.
	/// </summary>
	internal static unsafe CProgram* InitializeProgram(CProgram* prog)
	{
		*(sbyte*)((nint)prog + 9) = 1;
		for (int index = 0; index < 18; index++)
		{
			*(int*)((nint)prog + 1224 + index * 4) = 100;
		}
		*(float*)((nint)prog + 2564) = 1f;
		*(int*)((nint)prog + 2580) = 100;
		*(int*)((nint)prog + 2584) = 100;
		return prog;
	}

	/// <summary>
	/// The id is the list's count after the add, so the first beam gets 1, the second 2, and so on.
	/// </summary>
	internal static unsafe uint RegisterBeam(CBeam* beam)
	{
		lock (Beams)
		{
			Beams.Add((nint)beam);
			return (uint)Beams.Count;
		}
	}

	internal static unsafe CBeam* FindBeam(uint id)
	{
		lock (Beams)
		{
			// Ids 0 and past the end give null; the id of a released beam hits its zeroed entry
			// and also gives null.
			return id == 0u || id > (uint)Beams.Count ? null : (CBeam*)Beams[(int)id - 1];
		}
	}

	/// <summary>
	/// Writes text as UTF-8 with a terminating zero, at most 259 bytes plus the zero, so each
	/// target field needs 260 bytes; null writes an empty string.
	/// </summary>
	internal static unsafe void CopyText(sbyte* target, string text)
	{
		byte[] bytes = Encoding.UTF8.GetBytes(text ?? string.Empty);
		int length = Math.Min(bytes.Length, 259);
		for (int index = 0; index < length; index++)
		{
			target[index] = (sbyte)bytes[index];
		}
		target[length] = 0;
	}

	internal static unsafe string ProgramFilePath(CProgram* prog, sbyte* relName)
	{
		return Path.Combine(new string((sbyte*)((nint)prog + 2304)), new string(relName));
	}

	internal static unsafe CBeam* ProgramBeam(CProgram* prog, int slot)
	{
		return *(CBeam**)((nint)prog + 16 + slot * 8);
	}

	internal static unsafe void ReleaseProgram(CProgram* prog)
	{
		// Order matters: playback, sounds and video are shut while the beams still exist. Only
		// then is each beam freed and its registry entry zeroed, so a stale id finds nothing.
		StopPlayback(prog);
		UninstallProgram(prog);
		DeactivateVideo(prog);
		for (int slot = 0; slot < 18; slot++)
		{
			CBeam* beam = ProgramBeam(prog, slot);
			if (beam != null)
			{
				lock (Beams)
				{
					Beams[*(int*)((nint)beam + 396) - 1] = 0;
				}
				delete(beam);
			}
		}
	}

	internal static unsafe bool LoadProgram(CProgram* prog, sbyte* fullName, sbyte* relName)
	{
		string path = new string(fullName);
		XElement root;
		try
		{
			root = XDocument.Load(path).Root;
		}
		catch (Exception)
		{
			return false;
		}
		// Without a name attribute the name is the relative file name without extension, so
		// Unnamed.xml gives Unnamed.
		CopyText((sbyte*)((nint)prog + 1524), (string)root.Attribute("name") ?? Path.GetFileNameWithoutExtension(new string(relName)));
		CopyText((sbyte*)((nint)prog + 2304), Path.GetDirectoryName(Path.GetFullPath(path)));
		float? tempo = (float?)root.Attribute("tempo");
		if (tempo.HasValue)
		{
			*(float*)((nint)prog + 2568) = tempo.Value;
			*(sbyte*)((nint)prog + 2576) = 1;
		}
		*(int*)((nint)prog + 2584) = (int?)root.Attribute("volume") ?? 100;
		CopyText((sbyte*)((nint)prog + 1784), (string)root.Attribute("song"));
		CopyText((sbyte*)((nint)prog + 3148), (string)root.Attribute("video"));
		*(int*)((nint)prog + 3688) = (int?)root.Attribute("videoWidth") ?? 0;
		*(int*)((nint)prog + 3692) = (int?)root.Attribute("videoHeight") ?? 0;
		foreach (XElement element in root.Elements("Beam"))
		{
			// Beams are created through GetBeam, so the swap and the beam 8 rule apply, and
			// out-of-range unit or beam numbers are skipped.
			CBeam* beam = GetBeam(prog, (uint)(int)element.Attribute("unit"), (uint)(int)element.Attribute("beam"), 1u);
			if (beam != null)
			{
				CopyText((sbyte*)((nint)beam + 768), (string)element.Attribute("name"));
				CopyText((sbyte*)((nint)beam + 28), (string)element.Attribute("sound"));
			}
		}
		return true;
	}

	internal static unsafe CBeam* GetBeam(CProgram* prog, uint unit, uint beam, uint create)
	{
		// A set swap flag at +8 mirrors the unit. Beam 8 is then forced to unit 0, so swapped or
		// not it lands in slot 8. For example, unit 1 beam 3 uses slot 12, and with the swap set
		// it uses slot 3.
		if (*(byte*)((nint)prog + 8) != 0)
		{
			unit = 1u - unit;
		}
		if (beam == 8u)
		{
			unit = 0u;
		}
		else if (beam >= 9u || unit >= 2u)
		{
			return null;
		}
		CBeam** slot = (CBeam**)((nint)prog + 16 + (unit * 9u + beam) * 8u);
		if (*slot == null && create != 0u)
		{
			CBeam* made = (CBeam*)@new(1032u);
			*(CProgram**)made = prog;
			*(int*)((nint)made + 8) = (int)unit;
			*(int*)((nint)made + 12) = (int)beam;
			*(uint*)((nint)made + 396) = RegisterBeam(made);
			*slot = made;
		}
		return *slot;
	}

	internal static unsafe void InitAudio(CProgram* prog, uint nLatency, uint nPeriod)
	{
		Performance.Init(nLatency, nPeriod);
	}

	/// <summary>
	/// Loads the sound named at file, when one is named, into segment. False when a named sound
	/// did not load.
	/// </summary>
	internal static unsafe bool LoadSegment(CProgram* prog, sbyte* file, int* segment)
	{
		// An empty name counts as success and leaves the segment as it was.
		if (*file == 0)
		{
			return true;
		}
		*segment = Performance.Load(ProgramFilePath(prog, file));
		return *segment != 0;
	}

	internal static unsafe bool InstallProgram(CProgram* prog)
	{
		bool loaded = LoadSegment(prog, (sbyte*)((nint)prog + 1784), (int*)((nint)prog + 160));
		for (int slot = 0; slot < 18; slot++)
		{
			CBeam* beam = ProgramBeam(prog, slot);
			if (beam != null)
			{
				// &= keeps loading the remaining beams after a failure; the program counts as
				// installed (+11) only when the song and every beam sound loaded.
				loaded &= LoadSegment(prog, (sbyte*)((nint)beam + 28), (int*)((nint)beam + 16));
			}
		}
		*(bool*)((nint)prog + 11) = loaded;
		return loaded;
	}

	internal static unsafe bool UninstallProgram(CProgram* prog)
	{
		if (*(byte*)((nint)prog + 11) == 0)
		{
			return false;
		}
		StopSong(prog, 1);
		Performance.Unload(*(int*)((nint)prog + 160));
		*(int*)((nint)prog + 160) = 0;
		for (int slot = 0; slot < 18; slot++)
		{
			CBeam* beam = ProgramBeam(prog, slot);
			if (beam != null)
			{
				Performance.Unload(*(int*)((nint)beam + 16));
				*(int*)((nint)beam + 16) = 0;
			}
		}
		*(sbyte*)((nint)prog + 11) = 0;
		return true;
	}

	/// <summary>
	/// A percent of the program's volume and its master volume, both percents.
	/// </summary>
	internal static unsafe int PlayVolume(CProgram* prog, int percent)
	{
		// For example, beam volume 80, volume 50 and master 90 give 80 * 50 * 90 / 10000 = 36,
		// rounded down.
		return percent * *(int*)((nint)prog + 2580) * *(int*)((nint)prog + 2584) / 10000;
	}

	internal static unsafe bool BeamBeamOn(uint ptrBeam, int nSource)
	{
		CBeam* beam = FindBeam(ptrBeam);
		if (beam == null)
		{
			return false;
		}
		CProgram* prog = *(CProgram**)beam;
		_RTL_CRITICAL_SECTION* lockSection = (_RTL_CRITICAL_SECTION*)((nint)prog + 3120);
		EnterCriticalSection(lockSection);
		uint holds = *(uint*)((nint)beam + 24);
		*(uint*)((nint)beam + 24) = holds | (1u << nSource);
		// Sound starts only on the first hold of an installed program, and the beam's previous
		// state is stopped first so it restarts from 0. A further source only adds its bit and
		// returns false. The lock at +3120 keeps this consistent with BeamBeamOff and
		// ReleaseHoldsAfterSwap.
		bool started = holds == 0u && *(byte*)((nint)prog + 11) != 0;
		if (started)
		{
			Performance.Stop(*(int*)((nint)beam + 20));
			// The beam's volume comes from the per-slot array at +1224, indexed unit * 9 + beam
			// from the beam's own fields.
			int beamVolume = *(int*)((nint)prog + 1224 + (*(int*)((nint)beam + 8) * 9 + *(int*)((nint)beam + 12)) * 4);
			*(int*)((nint)beam + 20) = Performance.Play(*(int*)((nint)beam + 16), PlayVolume(prog, beamVolume), 0);
		}
		LeaveCriticalSection(lockSection);
		return started;
	}

	internal static unsafe bool BeamBeamOff(uint ptrBeam, int nSource)
	{
		CBeam* beam = FindBeam(ptrBeam);
		if (beam == null)
		{
			return false;
		}
		CProgram* prog = *(CProgram**)beam;
		_RTL_CRITICAL_SECTION* lockSection = (_RTL_CRITICAL_SECTION*)((nint)prog + 3120);
		EnterCriticalSection(lockSection);
		uint holds = *(uint*)((nint)beam + 24);
		*(uint*)((nint)beam + 24) = holds & ~(1u << nSource);
		// True only when this call clears the last hold; the sound is not stopped and plays out.
		bool released = holds != 0u && *(uint*)((nint)beam + 24) == 0u;
		LeaveCriticalSection(lockSection);
		return released;
	}

	/// <summary>
	/// Picks up a change of the swap (+10): every hold is released, so a beam held across the swap
	/// is not left blocked.
	/// </summary>
	internal static unsafe void ReleaseHoldsAfterSwap(CProgram* prog)
	{
		_RTL_CRITICAL_SECTION* lockSection = (_RTL_CRITICAL_SECTION*)((nint)prog + 3120);
		EnterCriticalSection(lockSection);
		// Flag +10 is checked only here, under the lock, so IsBeamBlocked keeps reporting old
		// holds until the next BeamOn or BeamOff.
		if (*(byte*)((nint)prog + 10) != 0)
		{
			for (int slot = 0; slot < 18; slot++)
			{
				CBeam* beam = ProgramBeam(prog, slot);
				if (beam != null)
				{
					*(uint*)((nint)beam + 24) = 0u;
				}
			}
			*(sbyte*)((nint)prog + 10) = 0;
		}
		LeaveCriticalSection(lockSection);
	}

	internal static unsafe bool BeamOn(CProgram* prog, int nSource, int nUnit, int nBeam)
	{
		ReleaseHoldsAfterSwap(prog);
		CBeam* beam = GetBeam(prog, (uint)nUnit, (uint)nBeam, 0u);
		return beam != null && BeamBeamOn(*(uint*)((nint)beam + 396), nSource);
	}

	internal static unsafe bool BeamOff(CProgram* prog, int nSource, int nUnit, int nBeam)
	{
		ReleaseHoldsAfterSwap(prog);
		CBeam* beam = GetBeam(prog, (uint)nUnit, (uint)nBeam, 0u);
		return beam != null && BeamBeamOff(*(uint*)((nint)beam + 396), nSource);
	}

	internal static unsafe bool IsBeamBlocked(CProgram* prog, uint nUnit, uint nBeam)
	{
		CBeam* beam = GetBeam(prog, nUnit, nBeam, 0u);
		return beam != null && *(uint*)((nint)beam + 24) != 0u;
	}

	internal static unsafe bool IsBeamPlaying(CProgram* prog, uint nUnit, uint nBeam)
	{
		CBeam* beam = GetBeam(prog, nUnit, nBeam, 0u);
		return beam != null && Performance.IsPlaying(*(int*)((nint)beam + 20));
	}

	internal static unsafe bool BeamPlaying(CProgram* prog, uint nUnit, uint nBeam)
	{
		return IsBeamBlocked(prog, nUnit, nBeam) || IsBeamPlaying(prog, nUnit, nBeam);
	}

	internal static unsafe void SetMasterTempo(CProgram* prog, float fTempo)
	{
		*(float*)((nint)prog + 2564) = fTempo;
		Performance.MasterTempo = fTempo;
	}

	internal static unsafe void PlayTempo(CProgram* prog, float fTempoBPM)
	{
		Performance.Tempo = fTempoBPM;
	}

	internal static unsafe float GetNominalTempoBPM(CProgram* prog)
	{
		float nominal = *(float*)((nint)prog + 2572);
		// A nominal tempo of 0 at +2572 means unset and falls back to the tempo from the file at
		// +2568.
		return nominal != 0f ? nominal : *(float*)((nint)prog + 2568);
	}

	internal static unsafe void SetTempoBPM(CProgram* prog, float fTempoBPM)
	{
		*(float*)((nint)prog + 2568) = fTempoBPM;
		PlayTempo(prog, fTempoBPM);
	}

	internal static unsafe float GetTempoBPM(CProgram* prog)
	{
		return Performance.Tempo * Performance.MasterTempo;
	}

	internal static unsafe bool ContinueSong(CProgram* prog, int nPosition)
	{
		int song = *(int*)((nint)prog + 160);
		// No song segment (no song, or not installed) gives false. Otherwise the previous song
		// state is stopped and the song plays from nPosition milliseconds at the program's volume.
		if (song == 0)
		{
			return false;
		}
		Performance.Stop(*(int*)((nint)prog + 164));
		*(int*)((nint)prog + 164) = Performance.Play(song, PlayVolume(prog, 100), nPosition);
		return true;
	}

	internal static unsafe void StopSong(CProgram* prog, int stopBeams)
	{
		Performance.Stop(*(int*)((nint)prog + 164));
		for (int slot = 0; stopBeams != 0 && slot < 18; slot++)
		{
			CBeam* beam = ProgramBeam(prog, slot);
			if (beam != null)
			{
				Performance.Stop(*(int*)((nint)beam + 20));
			}
		}
	}

	internal static unsafe int PauseSong(CProgram* prog, bool bStop)
	{
		int state = *(int*)((nint)prog + 164);
		// The position is read before stopping, and a song that is not playing gives 0, so the
		// result can be passed back to ContinueSong.
		int position = Performance.IsPlaying(state) ? Performance.Position(state) : 0;
		StopSong(prog, bStop ? 1 : 0);
		return position;
	}

	internal static unsafe void ActivateProgram(CProgram* prog, bool blnActivateVideo)
	{
		if (*(byte*)((nint)prog + 2576) != 0)
		{
			PlayTempo(prog, GetNominalTempoBPM(prog));
		}
		if (blnActivateVideo)
		{
			ActivateVideo(prog);
		}
	}

	internal static unsafe void DeactivateProgram(CProgram* prog, bool blnDeactivateVideo)
	{
		StopSong(prog, 1);
		if (blnDeactivateVideo)
		{
			DeactivateVideo(prog);
		}
	}

	/// <summary>
	/// Opens the program's video when it has one and it is not open yet. True when it is open.
	/// </summary>
	internal static unsafe bool OpenVideo(CProgram* prog)
	{
		// Flag +12 records a successful open; a failed open leaves it clear, so the next call
		// tries again. The byte at +3696 is the encrypted flag handed to the window.
		if (*(byte*)((nint)prog + 12) == 0 && *(sbyte*)((nint)prog + 3148) != 0)
		{
			*(bool*)((nint)prog + 12) = VideoWindow.Open(ProgramFilePath(prog, (sbyte*)((nint)prog + 3148)), *(byte*)((nint)prog + 3696) != 0);
		}
		return *(byte*)((nint)prog + 12) != 0;
	}

	internal static unsafe void ActivateVideo(CProgram* prog)
	{
		if (OpenVideo(prog))
		{
			VideoWindow.Run();
		}
	}

	internal static unsafe void PreRoll(CProgram* prog)
	{
		if (OpenVideo(prog))
		{
			VideoWindow.Pause();
		}
	}

	internal static unsafe void DeactivateVideo(CProgram* prog)
	{
		if (*(byte*)((nint)prog + 12) != 0)
		{
			VideoWindow.Close();
			*(sbyte*)((nint)prog + 12) = 0;
		}
	}

	internal static unsafe void RefreshVideo(CProgram* prog)
	{
		if (*(byte*)((nint)prog + 12) != 0)
		{
			VideoWindow.Repaint();
		}
	}

	internal static unsafe bool VideoPlaying(CProgram* prog)
	{
		return *(byte*)((nint)prog + 12) != 0 && VideoWindow.Running;
	}

	internal static unsafe void DoRecord(CProgram* prog)
	{
		// Recording starts only from state 0 at +3708 (0 idle, 1 recording, 2 playing back).
		if (*(int*)((nint)prog + 3708) == 0)
		{
			Performance.StartCapture();
			*(int*)((nint)prog + 3708) = 1;
		}
	}

	/// <summary>
	/// Writes what was captured as a WAV file of 44100 Hz, 2 channels, 16 bits.
	/// </summary>
	internal static unsafe void StopRecording(CProgram* prog)
	{
		if (*(int*)((nint)prog + 3708) != 1)
		{
			return;
		}
		byte[] pcm = Performance.StopCapture();
		string path = Path.Combine(Path.GetTempPath(), new string((sbyte*)((nint)prog + 1524)) + ".wav");
		using (BinaryWriter writer = new BinaryWriter(File.Create(path)))
		{
			// The header is 44 bytes: the RIFF size is 36 plus the data, the byte rate is 44100 *
			// 2 channels * 2 bytes = 176400, and the block align is 4.
			writer.Write("RIFF"u8);
			writer.Write(36 + pcm.Length);
			writer.Write("WAVEfmt "u8);
			writer.Write(16);
			writer.Write((short)1);
			writer.Write((short)2);
			writer.Write(44100);
			writer.Write(176400);
			writer.Write((short)4);
			writer.Write((short)16);
			writer.Write("data"u8);
			writer.Write(pcm.Length);
			writer.Write(pcm);
		}
		CopyText((sbyte*)((nint)prog + 3760), path);
		*(int*)((nint)prog + 3708) = 0;
	}

	internal static unsafe void StartPlayback(CProgram* prog)
	{
		// Playback needs the idle state and a recording path at +3760; it loads that WAV as a
		// segment and plays it at the program's volume.
		if (*(int*)((nint)prog + 3708) == 0 && *(sbyte*)((nint)prog + 3760) != 0)
		{
			*(int*)((nint)prog + 168) = Performance.Load(new string((sbyte*)((nint)prog + 3760)));
			*(int*)((nint)prog + 172) = Performance.Play(*(int*)((nint)prog + 168), PlayVolume(prog, 100), 0);
			*(int*)((nint)prog + 3708) = 2;
		}
	}

	internal static unsafe void StopPlayback(CProgram* prog)
	{
		if (*(int*)((nint)prog + 3708) == 2)
		{
			Performance.Stop(*(int*)((nint)prog + 172));
			Performance.Unload(*(int*)((nint)prog + 168));
			*(int*)((nint)prog + 3708) = 0;
		}
	}
}
