/*
 * Runs the back end once against the stub devices. It counts two attached units, then loads a
 * program file (the first argument or the demo) and lists the beams that have an id. Next it
 * installs and activates the program, and breaks and frees one beam through a unit report. It
 * records about half a second, then, while deactivated, types a key from a beam and prints every
 * stub's log. It exits with 1 when the file fails to load and 0 otherwise.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using HB_BackEnd;

// Does the front end's part: two units plugged in, a program loaded, played, recorded and typed.
UsbUnits.Attached = 2;
MGlobal global = new MGlobal();
Console.WriteLine($"Units: {global.CheckDevices()}");

MProgram program = new MProgram();
if (!program.Load(args.Length > 0 ? args[0] : "example/demo/demo.xml", "demo.xml"))
{
	Console.WriteLine("The program file could not be loaded.");
	return 1;
}
Console.WriteLine($"Program: {program.GetName()} in {program.GetDirName()}");
for (int unit = 0; unit < 2; unit++)
{
	// Unit 0 is scanned over nine beams and unit 1 over eight, because beam 8 always lives under
	// unit 0.
	for (int beam = 0; beam < (unit == 0 ? 9 : 8); beam++)
	{
		if (program.GetBeamID(unit, beam) != 0)
		{
			Console.WriteLine($"  unit {unit} beam {beam}: {program.GetBeamName(unit, beam)}");
		}
	}
}

program.InitAudio(20, 10);
Console.WriteLine($"Installed: {program.Install()}");
program.Activate(true);
global.SetActiveProgram(program, 1);
global.SetActivated(true);
global.Activate(true);
UsbUnits.Report(0, 1);
Console.WriteLine($"Beam 0 of unit 0 broken: blocked {program.IsBeamBlocked(0, 0)}, playing {program.IsBeamPlaying(0, 0)}");
UsbUnits.Report(0, 0);
Console.WriteLine($"Beam 0 of unit 0 freed: blocked {program.IsBeamBlocked(0, 0)}, playing {program.IsBeamPlaying(0, 0)}");

program.DoRecord();
Thread.Sleep(500);
program.StopRecording();
Console.WriteLine($"Recorded {program.GetRecordFileName()}: {global.GetWaveFileLengthSeconds(program.GetRecordFileName()):0.00} s");

program.Deactivate(true);
global.SetActivated(false);
global.SetBeamKeystroke(0, 1, 0x20);
UsbUnits.Report(0, 2);
UsbUnits.Report(0, 0);

foreach ((string name, List<string> log) in new[] { ("Performance", Performance.Log), ("VideoWindow", VideoWindow.Log), ("UsbUnits", UsbUnits.Log), ("Keyboard", Keyboard.Log) })
{
	Console.WriteLine($"{name}: {string.Join("; ", log)}");
}
program.Dispose();
global.Dispose();
return 0;
