/*
 * Tests MProgram against the demo program beside the test binaries: loading, beam ids, holds from
 * several sources, swapping, install, volume, tempo, song, video, and recording and playback.
 * LoadDemo loads it and, when asked, starts audio and installs, which beam sounds need. Parallel
 * runs are off for the assembly because the stubs keep static state and logs that tests read by
 * their last entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using HB_BackEnd;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ProgramTests
{
	internal static readonly string Demo = Path.Combine(AppContext.BaseDirectory, "demo", "demo.xml");

	internal static MProgram LoadDemo(bool install = false)
	{
		MProgram program = new MProgram();
		Assert.True(program.Load(Demo, "demo.xml"));
		if (install)
		{
			program.InitAudio(20, 10);
			Assert.True(program.Install());
		}
		return program;
	}

	[Fact]
	public void LoadGivesNameFolderAndBeams()
	{
		using MProgram program = LoadDemo();
		Assert.Equal("Demo", program.GetName());
		Assert.Equal(Path.GetDirectoryName(Demo), program.GetDirName());
		Assert.Equal("Kick", program.GetBeamName(0, 0));
		Assert.Equal("Bell", program.GetBeamName(1, 0));
		Assert.Equal("Crash", program.GetBeamName(0, 8));
		Assert.Equal(90, program.GetMasterVolume());
		// The four loaded beams get distinct non-zero ids, while an undefined beam (1, 5) and an
		// out-of-range one (0, 9) give id 0 and an empty name.
		uint[] ids = { program.GetBeamID(0, 0), program.GetBeamID(0, 1), program.GetBeamID(1, 0), program.GetBeamID(0, 8) };
		Assert.DoesNotContain(0u, ids);
		Assert.Equal(4, new HashSet<uint>(ids).Count);
		Assert.Equal("", program.GetBeamName(1, 5));
		Assert.Equal(0u, program.GetBeamID(1, 5));
		Assert.Equal(0u, program.GetBeamID(0, 9));
	}

	[Fact]
	public void LoadTakesTheFileNameOrFails()
	{
		string file = Path.Combine(Path.GetTempPath(), "Unnamed.xml");
		// No name or volume attribute, so the name comes from the file name and the master volume
		// defaults to 100.
		File.WriteAllText(file, "<Program><Beam unit=\"1\" beam=\"2\" name=\"Pad\" sound=\"pad.wav\" /></Program>");
		using MProgram program = new MProgram();
		Assert.True(program.Load(file, "Unnamed.xml"));
		Assert.Equal("Unnamed", program.GetName());
		Assert.Equal(100, program.GetMasterVolume());
		Assert.Equal("Pad", program.GetBeamName(1, 2));
		File.WriteAllText(file, "not xml");
		Assert.False(program.Load(file, "Unnamed.xml"));
		Assert.False(program.Load(file + ".missing", "Unnamed.xml"));
	}

	[Fact]
	public void BeamStaysBlockedUntilEverySourceLetsGo()
	{
		using MProgram program = LoadDemo(true);
		// Source 0 starts the sound (true), and source 1 only adds a hold (false). Releasing
		// source 0 leaves source 1 holding (false), and releasing source 1 frees the beam (true).
		// The sound keeps playing after release.
		Assert.True(program.BeamOn(0, 1, 0));
		Assert.False(program.BeamOn(1, 1, 0));
		Assert.False(program.BeamOff(0, 1, 0));
		Assert.True(program.IsBeamBlocked(1, 0));
		Assert.True(program.BeamOff(1, 1, 0));
		Assert.False(program.IsBeamBlocked(1, 0));
		Assert.True(program.IsBeamPlaying(1, 0));
		Assert.True(program.BeamPlaying(1, 0));
		Assert.False(program.BeamOn(0, 1, 7));
	}

	[Fact]
	public void BeamByID()
	{
		using MProgram program = LoadDemo(true);
		uint id = program.GetBeamID(1, 0);
		Assert.True(program.BeamBeamOn(id, 2));
		Assert.True(program.IsBeamBlocked(1, 0));
		Assert.True(program.BeamBeamOff(id, 2));
		Assert.False(program.IsBeamBlocked(1, 0));
		Assert.False(program.BeamBeamOn(0u, 2));
	}

	[Fact]
	public void SwappedBeamsAndSwapChange()
	{
		using MProgram program = LoadDemo();
		program.SetSwappedBeams(true);
		Assert.True(program.AreBeamsSwapped());
		Assert.Equal("Bell", program.GetBeamName(0, 0));
		Assert.Equal("Crash", program.GetBeamName(1, 8));
		// While swapped, (0, 0) holds unit 1 beam 0 and (1, 8) holds beam 8. After unswapping, the
		// old hold still shows until the next BeamOn clears all holds and leaves only its own, (0,
		// 1).
		program.BeamOn(0, 0, 0);
		program.BeamOn(0, 1, 8);
		program.SetSwappedBeams(false);
		Assert.True(program.IsBeamBlocked(1, 0));
		program.BeamOn(0, 0, 1);
		Assert.False(program.IsBeamBlocked(1, 0));
		Assert.False(program.IsBeamBlocked(0, 8));
		Assert.True(program.IsBeamBlocked(0, 1));
		program.EnableSwapping(false);
		program.SetSwappedBeams(true);
		Assert.False(program.AreBeamsSwapped());
	}

	[Fact]
	public void InstallNeedsAudio()
	{
		using MProgram program = LoadDemo();
		// Resets the shared stub flag so segments fail to load: Install is false and Uninstall has
		// nothing to undo, until InitAudio is called.
		Performance.Initialized = false;
		Assert.False(program.Install());
		Assert.False(program.Uninstall());
		program.InitAudio(20, 10);
		Assert.True(program.Install());
		Assert.True(program.Uninstall());
		Assert.False(program.Uninstall());
	}

	[Fact]
	public void BeamPlaysAtItsVolume()
	{
		using MProgram program = LoadDemo(true);
		program.SetVolume(50);
		program.SetSwappedBeams(true);
		program.SetBeamVolume(1, 0, 80);
		Assert.Equal(80, program.GetBeamVolume(1, 0));
		Assert.True(program.BeamOn(0, 1, 0));
		// Swapped, (1, 0) is the kick beam; 80 * 50 * 90 / 10000 = 36, where 90 is the demo's
		// master volume.
		Assert.Equal("Play kick.wav volume 36 from 0", Performance.Log[^1]);
	}

	[Fact]
	public void Tempo()
	{
		using MProgram program = LoadDemo();
		Assert.True(program.UseTempo());
		Assert.False(program.NominalTempoEnabled());
		// Activate applies the demo's tempo, 100, giving 100 * 1.5 = 150. SetTempoBPM(90) shows
		// through the nominal getter while no nominal is set, and set nominals are clamped to
		// 20..999. PlayTempo(60) * 1.5 = 90. The master tempo is reset because the stub's tempo is
		// static.
		program.SetMasterTempo(1.5f);
		Assert.Equal(1.5f, program.GetTempo());
		program.Activate(false);
		Assert.Equal(150f, program.GetTempoBPM());
		program.SetTempoBPM(90f);
		Assert.Equal(90f, program.GetNominalTempoBPM());
		program.SetNominalTempoBPM(5f);
		Assert.True(program.NominalTempoEnabled());
		Assert.Equal(20f, program.GetNominalTempoBPM());
		program.SetNominalTempoBPM(1200f);
		Assert.Equal(999f, program.GetNominalTempoBPM());
		program.PlayTempo(60f);
		Assert.Equal(90f, program.GetTempoBPM());
		program.SetMasterTempo(1f);
	}

	[Fact]
	public void Song()
	{
		using MProgram program = LoadDemo(true);
		// The song resumes from 1000 ms, so its paused position lies between 1000 and 2000; once
		// stopped, the next pause gives 0, and a program without a song cannot continue.
		Assert.True(program.ContinueSong(1000));
		Assert.InRange(program.PauseSong(false), 1000, 2000);
		Assert.Equal(0, program.PauseSong(false));
		using MProgram empty = new MProgram();
		Assert.False(empty.ContinueSong(0));
	}

	[Fact]
	public void DeactivateStopsSounds()
	{
		using MProgram program = LoadDemo(true);
		program.ContinueSong(0);
		program.BeamOn(0, 0, 8);
		program.BeamOff(0, 0, 8);
		Assert.True(program.IsBeamPlaying(0, 8));
		// The released beam 8 still plays until Deactivate stops the song and every beam.
		program.Deactivate(false);
		Assert.False(program.IsBeamPlaying(0, 8));
		Assert.Equal(0, program.PauseSong(true));
	}

	[Fact]
	public void Video()
	{
		using MProgram program = LoadDemo();
		Assert.True(program.HasVideo());
		Assert.Equal(640, program.GetPreferredVideoWidth());
		Assert.Equal(480, program.GetPreferredVideoHeight());
		program.SetVideoEncrypted(true);
		// PreRoll opens, then pauses, so the open is the second-to-last log entry and the video is
		// not playing.
		program.PreRoll();
		Assert.Equal("Open demo.avi encrypted True", VideoWindow.Log[^2]);
		Assert.False(program.VideoPlaying());
		program.Activate(true);
		Assert.True(program.VideoPlaying());
		program.RefreshVideo();
		Assert.Equal("Repaint", VideoWindow.Log[^1]);
		program.Deactivate(true);
		Assert.False(program.VideoPlaying());
		Assert.Equal("Close", VideoWindow.Log[^1]);
		program.ActivateVideo();
		Assert.True(program.VideoPlaying());
		program.DeactivateVideo();
		Assert.Equal("Close", VideoWindow.Log[^1]);
		int count = VideoWindow.Log.Count;
		using MProgram silent = new MProgram();
		silent.Activate(true);
		Assert.Equal(count, VideoWindow.Log.Count);
	}

	[Fact]
	public void RecordAndPlayBack()
	{
		using MProgram program = LoadDemo(true);
		// With no recording yet, playback does nothing and the state stays 0.
		program.StartPlayback();
		Assert.Equal(0u, program.GetRecordState());
		program.DoRecord();
		Assert.Equal(1u, program.GetRecordState());
		Thread.Sleep(500);
		program.StopRecording();
		Assert.Equal(0u, program.GetRecordState());
		Assert.True(program.HaveRecordFile());
		using MGlobal global = new MGlobal();
		Assert.InRange(global.GetWaveFileLengthSeconds(program.GetRecordFileName()), 0.5, 5.0);
		program.StartPlayback();
		Assert.Equal(2u, program.GetRecordState());
		program.StopPlayback();
		Assert.Equal(0u, program.GetRecordState());
	}
}
