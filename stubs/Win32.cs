// Stand-in for the C runtime and the Windows calls the native half makes, with their Windows
// signatures: native memory, the character tests, the exit handler, critical sections (a Monitor
// per block address, nothing stored in the block), read-only files with handles from 1, and the
// message box, which writes to standard error.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

internal struct HWND__
{
}

internal struct _RTL_CRITICAL_SECTION
{
}

internal partial class Module1
{
	private static readonly ConcurrentDictionary<nint, object> CriticalSections = new ConcurrentDictionary<nint, object>();

	private static readonly Dictionary<nint, FileStream> OpenFiles = new Dictionary<nint, FileStream>();

	private static nint lastFileHandle;

	/// <summary>
	/// Memory comes back zeroed here, unlike C++ operator new, which leaves it uninitialized;
	/// fields GetBeam does not set, such as the holds mask, start at 0 in this stub.
	/// </summary>
	internal static unsafe void* @new(uint size)
	{
		return NativeMemory.AllocZeroed(size);
	}

	internal static unsafe void delete(void* p)
	{
		NativeMemory.Free(p);
	}

	internal static int isspace(int c)
	{
		return c == 32 || (c >= 9 && c <= 13) ? 1 : 0;
	}

	internal static int tolower(int c)
	{
		return c >= 65 && c <= 90 ? c + 32 : c;
	}

	internal static unsafe int _atexit_m(delegate*<void> function)
	{
		nint address = (nint)function;
		AppDomain.CurrentDomain.ProcessExit += (sender, e) => ((delegate*<void>)address)();
		return 0;
	}

	internal static unsafe int InterlockedIncrement(int* addend)
	{
		return Interlocked.Increment(ref *addend);
	}

	internal static unsafe void EnterCriticalSection(_RTL_CRITICAL_SECTION* lpCriticalSection)
	{
		Monitor.Enter(CriticalSections.GetOrAdd((nint)lpCriticalSection, address => new object()));
	}

	internal static unsafe void LeaveCriticalSection(_RTL_CRITICAL_SECTION* lpCriticalSection)
	{
		Monitor.Exit(CriticalSections[(nint)lpCriticalSection]);
	}

	internal static unsafe void DeleteCriticalSection(_RTL_CRITICAL_SECTION* lpCriticalSection)
	{
		CriticalSections.TryRemove((nint)lpCriticalSection, out _);
	}

	internal static unsafe void* CreateFileA(sbyte* lpFileName, uint dwDesiredAccess, uint dwShareMode, void* lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, void* hTemplateFile)
	{
		try
		{
			FileStream file = File.OpenRead(new string(lpFileName));
			lock (OpenFiles)
			{
				OpenFiles[++lastFileHandle] = file;
				return (void*)lastFileHandle;
			}
		}
		catch (Exception)
		{
			return (void*)-1;
		}
	}

	internal static unsafe int ReadFile(void* hFile, void* lpBuffer, uint nNumberOfBytesToRead, uint* lpNumberOfBytesRead, void* lpOverlapped)
	{
		FileStream file;
		lock (OpenFiles)
		{
			if (!OpenFiles.TryGetValue((nint)hFile, out file))
			{
				return 0;
			}
		}
		*lpNumberOfBytesRead = (uint)file.Read(new Span<byte>(lpBuffer, (int)nNumberOfBytesToRead));
		return 1;
	}

	internal static unsafe int CloseHandle(void* hObject)
	{
		lock (OpenFiles)
		{
			if (!OpenFiles.Remove((nint)hObject, out FileStream file))
			{
				return 0;
			}
			file.Dispose();
			return 1;
		}
	}

	/// <summary>
	/// Returns 1 (IDOK) at once, whatever buttons uType asks for, where Windows waits and returns
	/// the button pressed.
	/// </summary>
	internal static unsafe int MessageBoxA(HWND__* hWnd, sbyte* lpText, sbyte* lpCaption, uint uType)
	{
		Console.Error.WriteLine(new string(lpCaption) + ": " + new string(lpText));
		return 1;
	}

	internal static unsafe uint FormatMessageA(uint dwFlags, void* lpSource, uint dwMessageId, uint dwLanguageId, sbyte* lpBuffer, uint nSize, sbyte** Arguments)
	{
		byte[] text = Encoding.UTF8.GetBytes(Marshal.GetPInvokeErrorMessage((int)dwMessageId));
		int length = Math.Min(text.Length, (int)nSize - 1);
		Marshal.Copy(text, 0, (nint)lpBuffer, length);
		lpBuffer[length] = 0;
		return (uint)length;
	}
}
