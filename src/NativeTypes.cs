/*
 * Declares the native classes as empty structs marked NativeCppClass; code holds pointers to them
 * and reads fields at byte offsets. Only WaveAnal fixes a size, 28 bytes.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[NativeCppClass]
public struct CProgram
{
}

[NativeCppClass]
internal struct CBeam
{
}

[NativeCppClass]
internal struct CGlobal
{
}

[NativeCppClass]
internal struct CUsbCode
{
}

[NativeCppClass]
internal struct CKeyStroker
{
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 28)]
internal struct WaveAnal
{
}

[NativeCppClass]
internal struct CSegment
{
}

[NativeCppClass]
internal struct CSegmentTool
{
}

[NativeCppClass]
internal struct CMix
{
}

[NativeCppClass]
internal struct TiXmlParsingData
{
}
