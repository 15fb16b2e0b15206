/*
 * Checks MGlobal through the USB stub: opening units and showing the LED mode and program number,
 * routing unit reports to the active program's beams through the beam map and the unit swap,
 * typing beam keys while not activated, counting program buttons and measuring a WAV file.
 * ActiveGlobal is the shared set-up: two units opened, the program made active, activation set,
 * then Activate.
 */
using System.IO;
using HB_BackEnd;
using Xunit;

public class GlobalTests
{
	[Fact]
	public void CheckDevicesOpensAndShowsUnits()
	{
		UsbUnits.Attached = 2;
		using MGlobal global = new MGlobal();
		global.SetLEDDisplay(3);
		global.SetProgramNumber(7);
		Assert.Equal(2, global.CheckDevices());
		Assert.Equal("Display unit 1 mode 3 program 7", UsbUnits.Log[^1]);
		UsbUnits.Attached = 1;
		Assert.Equal(1, global.CheckDevices());
		global.Dispose();
		Assert.Equal("Close unit 0", UsbUnits.Log[^1]);
	}

	private static MGlobal ActiveGlobal(MProgram program, bool activated)
	{
		UsbUnits.Attached = 2;
		MGlobal global = new MGlobal();
		global.CheckDevices();
		global.SetActiveProgram(program, 1);
		global.SetActivated(activated);
		global.Activate(true);
		return global;
	}

	[Fact]
	public void ReportsReachTheActiveProgram()
	{
		using MProgram program = ProgramTests.LoadDemo();
		using MGlobal global = ActiveGlobal(program, true);
		UsbUnits.Report(0, 1);
		Assert.True(program.IsBeamBlocked(0, 0));
		UsbUnits.Report(0, 0);
		Assert.False(program.IsBeamBlocked(0, 0));
		// Entry 0 mapped to 8 sends bit 0 of unit 0 to unit 1 beam 0, as the next asserts show,
		// while the old target stays free.
		global.SetBeamMap(new[] { 8, 1, 2, 3, 4, 5, 6, 7, 0, 9, 10, 11, 12, 13, 14, 15 });
		UsbUnits.Report(0, 1);
		Assert.True(program.IsBeamBlocked(1, 0));
		Assert.False(program.IsBeamBlocked(0, 0));
	}

	[Fact]
	public void ReportsTypeKeysWhileNotActivated()
	{
		using MProgram program = ProgramTests.LoadDemo();
		using MGlobal global = ActiveGlobal(program, false);
		global.SetBeamKeystroke(1, 2, 65);
		Assert.Equal(65, global.GetBeamKeystroke(1, 2));
		// Report 4 sets bit 2, beam 2 of unit 1, which types key 65 and leaves the program's beam
		// unblocked.
		UsbUnits.Report(1, 4);
		Assert.Equal("Key 65 down", Keyboard.Log[^1]);
		Assert.False(program.IsBeamBlocked(1, 2));
		global.SetActivated(true);
		Assert.Equal("Key 65 up", Keyboard.Log[^1]);
		global.SendKeystroke(1, 2, true);
		global.Close();
		Assert.Equal("Key 65 up", Keyboard.Log[^1]);
	}

	[Fact]
	public void ProgramButtonsAndTouchedControls()
	{
		using MGlobal global = ActiveGlobal(null, true);
		Assert.False(global.TouchedControls());
		// Bit 8 is program up; the touched flag reads true once, and the increment reads 1 once.
		UsbUnits.Report(0, 0x100);
		Assert.True(global.TouchedControls());
		Assert.False(global.TouchedControls());
		Assert.Equal(1, global.ReadProgramIncrement());
		Assert.Equal(0, global.ReadProgramIncrement());
		UsbUnits.Report(0, 0);
		// The second report still holds bit 9 and only adds beam 0, so the held button counts
		// once: -1.
		UsbUnits.Report(0, 0x200);
		UsbUnits.Report(0, 0x201);
		Assert.Equal(-1, global.ReadProgramIncrement());
	}

	[Fact]
	public void UnitSwapReversesUnits()
	{
		using MProgram program = ProgramTests.LoadDemo();
		using MGlobal global = ActiveGlobal(program, true);
		global.SetUnitSwap(true);
		UsbUnits.Report(0, 1);
		Assert.True(program.IsBeamBlocked(1, 0));
		Assert.False(program.IsBeamBlocked(0, 0));
	}

	[Fact]
	public void WaveFileLength()
	{
		using MGlobal global = new MGlobal();
		Assert.Equal(0.5, global.GetWaveFileLengthSeconds(Path.Combine(Path.GetDirectoryName(ProgramTests.Demo), "kick.wav")));
		Assert.Equal(0.0, global.GetWaveFileLengthSeconds("missing.wav"));
	}
}
