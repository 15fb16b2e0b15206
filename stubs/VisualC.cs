// Stand-in for the two attributes of .NET Framework's Microsoft.VisualC.dll that the code carries;
// .NET 10 does not ship them. They mark the native types and change nothing.
using System;

namespace Microsoft.VisualC
{
	[AttributeUsage(AttributeTargets.All)]
	internal sealed class MiscellaneousBitsAttribute : Attribute
	{
		public int m_dwAttrs;

		public MiscellaneousBitsAttribute(int miscellaneousBits)
		{
			m_dwAttrs = miscellaneousBits;
		}
	}

	[AttributeUsage(AttributeTargets.All)]
	internal sealed class DebugInfoInPDBAttribute : Attribute
	{
	}
}
