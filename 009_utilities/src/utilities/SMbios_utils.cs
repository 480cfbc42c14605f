/*
 * Reads the raw SMBIOS firmware table through GetSystemFirmwareTable and walks its structures to
 * pull out a few values. Each public method makes the same two calls: the first, with a null
 * buffer, gets the table size, and the second fills an unmanaged buffer of that size. Each then
 * steps from structure to structure by adding the formatted length and skipping the string set
 * that ends in two zero bytes. getPlatformID looks for an OEM string of the form "1[...]".
 * isExcaliburCapableBIOS searches type 218 structures for one token ID. GetManufacturingDate reads
 * two short strings from a type 208 structure.
 */
using Torritix.Excalibur.NativeWrapper;
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace utilities
{
	public static class SMbios_utils
	{
		/// <summary>
		/// Walks the null-terminated ANSI strings that start at startPtr and returns the one read
		/// last, which is string number stringIndex - 1. For stringIndex 3, it reads string 1,
		/// moves past its terminator, reads string 2 and returns that. When stringIndex is 1 or
		/// less the loop does not run and the result is empty.
		/// </summary>
		public static string getBIOSTableString(IntPtr startPtr, int stringIndex)
		{
			string text = string.Empty;
			for (int i = 1; i < stringIndex; i++)
			{
				text = Marshal.PtrToStringAnsi(startPtr);
				startPtr += text.Length + 1;
			}
			return text;
		}

		public static string getPlatformID()
		{
			WinAPI.RawSMBIOSData rawSMBIOSData = default(WinAPI.RawSMBIOSData);
			WinAPI.SMBIOSHEADER sMBIOSHEADER = default(WinAPI.SMBIOSHEADER);
			WinAPI.OEMString oEMString = default(WinAPI.OEMString);
			int num;
			try
			{
				// With a null buffer and zero size, the call only reports how many bytes the table
				// needs. If the native function or DLL cannot be found, the exception is logged
				// and an empty result is returned.
				num = WinAPI.GetSystemFirmwareTable(WinAPI.Provider.RSMB, 0, IntPtr.Zero, 0);
			}
			catch (DllNotFoundException)
			{
				MBLog.Logger.Error("getPlatformID Dll not found", new object[0]);
				return string.Empty;
			}
			catch (EntryPointNotFoundException)
			{
				MBLog.Logger.Error("getPlatformID EntryPoint not found", new object[0]);
				return string.Empty;
			}
			if (num <= 0)
			{
				MBLog.Logger.Error("getPlatformID GetSystemFirmwareTable return illegal size:" + num, new object[0]);
				return string.Empty;
			}
			// The same unmanaged buffer is filled by the second call. A nonzero last Win32 error
			// after that call counts as failure, and the buffer is freed before returning.
			IntPtr intPtr = Marshal.AllocHGlobal(num);
			WinAPI.GetSystemFirmwareTable(WinAPI.Provider.RSMB, 0, intPtr, num);
			if (Marshal.GetLastWin32Error() != 0)
			{
				MBLog.Logger.Error("getPlatformID GetSystemFirmwareTable failed Get Last Win32 Error {0}", new object[1]
				{
					Marshal.GetLastWin32Error()
				});
				Marshal.FreeHGlobal(intPtr);
				return string.Empty;
			}
			rawSMBIOSData = (WinAPI.RawSMBIOSData)Marshal.PtrToStructure(intPtr, typeof(WinAPI.RawSMBIOSData));
			// Structures begin 8 bytes past the start of the buffer, after the raw header read
			// just above.
			IntPtr intPtr2 = new IntPtr(intPtr.ToInt64() + 8);
			IntPtr intPtr3 = new IntPtr(intPtr.ToInt64() + rawSMBIOSData.Length);
			// The walk goes on only while a whole SMBIOSHEADER still fits before the end pointer.
			while (isValidDataSpace(intPtr2, typeof(WinAPI.SMBIOSHEADER), intPtr3))
			{
				sMBIOSHEADER = (WinAPI.SMBIOSHEADER)Marshal.PtrToStructure(intPtr2, typeof(WinAPI.SMBIOSHEADER));
				// SMBIOS type 11 is the OEM Strings structure, and its Count field gives the
				// number of strings that follow.
				if (sMBIOSHEADER.Type.Equals((byte)11))
				{
					oEMString = (WinAPI.OEMString)Marshal.PtrToStructure(intPtr2, typeof(WinAPI.OEMString));
					// The strings begin right after the formatted area, which is Length bytes from
					// the start of the structure.
					IntPtr startPtr = intPtr2 + (int)oEMString.Length;
					string empty = string.Empty;
					// getBIOSTableString returns string i-1, so the first pass returns an empty
					// string and the loop runs to Count + 1 to reach the last OEM string.
					for (int i = 1; i <= (int)oEMString.Count + 1; i++)
					{
						empty = getBIOSTableString(startPtr, i);
						if (empty.StartsWith("1"))
						{
							// For a string such as "1[ABC]" the captured group is "ABC". The match
							// is greedy, so "1[A][B]" yields "A][B".
							Regex regex = new Regex("1\\[(.*)\\]", RegexOptions.IgnoreCase);
							Match match = regex.Match(empty);
							if (match.Success)
							{
								return match.Groups[1].ToString();
							}
						}
					}
				}
				// Skips to the next structure. From the end of the formatted area it moves byte by
				// byte until a byte and the one after it are both zero, then steps over that pair.
				IntPtr intPtr4 = intPtr2 + (int)sMBIOSHEADER.Length;
				while ((Marshal.ReadByte(intPtr4) | Marshal.ReadByte(intPtr4 + 1)) != 0)
				{
					intPtr4 += 1;
				}
				intPtr4 += 2;
				intPtr2 = intPtr4;
			}
			Marshal.FreeHGlobal(intPtr);
			return string.Empty;
		}

		/// <summary>
		/// Returns true only when a type 218 structure holds a token entry whose TokenID is 32783.
		/// A failed native call, a table size of zero or less, a bounds check that fails, or
		/// reaching the end of the table without a match all give false.
		/// </summary>
		public static bool isExcaliburCapableBIOS(WinAPI.Provider provider, int table)
		{
			WinAPI.RawSMBIOSData rawSMBIOSData = default(WinAPI.RawSMBIOSData);
			WinAPI.SMBIOSHEADER sMBIOSHEADER = default(WinAPI.SMBIOSHEADER);
			WinAPI.TokenEntry tokenEntry = default(WinAPI.TokenEntry);
			int num;
			try
			{
				num = WinAPI.GetSystemFirmwareTable(provider, table, IntPtr.Zero, 0);
			}
			catch (DllNotFoundException)
			{
				MBLog.Logger.Error("isExcaliburCapableBIOS Dll not found", new object[0]);
				return false;
			}
			catch (EntryPointNotFoundException)
			{
				MBLog.Logger.Error("isExcaliburCapableBIOS EntryPoint not found", new object[0]);
				return false;
			}
			if (num <= 0)
			{
				MBLog.Logger.Error("isExcaliburCapableBIOS GetSystemFirmwareTable return illegal size:" + num, new object[0]);
				return false;
			}
			IntPtr intPtr = Marshal.AllocHGlobal(num);
			WinAPI.GetSystemFirmwareTable(provider, 0, intPtr, num);
			if (Marshal.GetLastWin32Error() != 0)
			{
				MBLog.Logger.Error("isExcaliburCapableBIOS GetSystemFirmwareTable failed. Last Win32 Error {0}", new object[1]
				{
					Marshal.GetLastWin32Error()
				});
				Marshal.FreeHGlobal(intPtr);
				return false;
			}
			rawSMBIOSData = (WinAPI.RawSMBIOSData)Marshal.PtrToStructure(intPtr, typeof(WinAPI.RawSMBIOSData));
			// Here the data start comes from the marshalled size of RawSMBIOSData. The end is
			// measured from that data start, not from the buffer start.
			IntPtr intPtr2 = new IntPtr(intPtr.ToInt64() + Marshal.SizeOf(typeof(WinAPI.RawSMBIOSData)));
			IntPtr intPtr3 = new IntPtr(intPtr2.ToInt64() + rawSMBIOSData.Length);
			while (isValidDataSpace(intPtr2, typeof(WinAPI.SMBIOSHEADER), intPtr3))
			{
				sMBIOSHEADER = (WinAPI.SMBIOSHEADER)Marshal.PtrToStructure(intPtr2, typeof(WinAPI.SMBIOSHEADER));
				// A type 218 structure is read as a TORRITIXCallingInterface. A list of TokenEntry
				// records follows right after it.
				if (sMBIOSHEADER.Type.Equals((byte)218))
				{
					if (!isValidDataSpace(intPtr2, typeof(WinAPI.TORRITIXCallingInterface), intPtr3))
					{
						MBLog.Logger.Error("isExcaliburCapableBIOS tried to access illegal address TORRITIXCallingInterface! offset:" + (intPtr2.ToInt64() - intPtr.ToInt64()) + ", lastoffset:" + (intPtr3.ToInt64() - intPtr.ToInt64()) + ", SMbiosHeader.Type:" + sMBIOSHEADER.Type + ", WholeStarter:" + intPtr.ToInt64(), new object[0]);
						// This break leaves the outer structure loop, so the method frees the
						// buffer and returns false.
						break;
					}
					_ = (WinAPI.TORRITIXCallingInterface)Marshal.PtrToStructure(intPtr2, typeof(WinAPI.TORRITIXCallingInterface));
					IntPtr intPtr4 = intPtr2 + Marshal.SizeOf(typeof(WinAPI.TORRITIXCallingInterface));
					tokenEntry = (WinAPI.TokenEntry)Marshal.PtrToStructure(intPtr4, typeof(WinAPI.TokenEntry));
					if (!isValidDataSpace(intPtr4, typeof(WinAPI.TokenEntry), intPtr3))
					{
						MBLog.Logger.Error("isExcaliburCapableBIOS tried to access illegal address TokenEntry1 ! tokenEntry_offset:" + (intPtr4.ToInt64() - intPtr.ToInt64()) + ", lastoffset:" + (intPtr3.ToInt64() - intPtr.ToInt64()) + ", tokenEntry.TokenID:" + tokenEntry.TokenID + ", WholeStarter:" + intPtr.ToInt64(), new object[0]);
						break;
					}
					// TokenID ushort.MaxValue marks the end of the token list.
					while (!tokenEntry.TokenID.Equals(ushort.MaxValue))
					{
						if (!isValidDataSpace(intPtr4, typeof(WinAPI.TokenEntry), intPtr3))
						{
							MBLog.Logger.Error("isExcaliburCapableBIOS tried to access illegal address TokenEntry2 ! tokenEntry_offset:" + (intPtr4.ToInt64() - intPtr.ToInt64()) + ", lastoffset:" + (intPtr3.ToInt64() - intPtr.ToInt64()) + ", tokenEntry.TokenID:" + tokenEntry.TokenID + ", WholeStarter:" + intPtr.ToInt64(), new object[0]);
							// This break leaves only the token loop. The walk then goes on with
							// the next structure.
							break;
						}
						if (tokenEntry.TokenID.Equals((ushort)32783))
						{
							Marshal.FreeHGlobal(intPtr);
							return true;
						}
						// Token entries are 6 bytes apart.
						intPtr4 += 6;
						tokenEntry = (WinAPI.TokenEntry)Marshal.PtrToStructure(intPtr4, typeof(WinAPI.TokenEntry));
					}
				}
				intPtr2 += (int)sMBIOSHEADER.Length;
				byte b = Marshal.ReadByte(intPtr2);
				byte b2 = Marshal.ReadByte(intPtr2 + 1);
				// This case is only logged. The string-set skip below still runs.
				if (b == 0 && b2 != 0)
				{
					MBLog.Logger.Fatal("isExcaliburCapableBIOS start offset 1st byte is 0 but 2nd isn't 0! start offset: " + (intPtr2.ToInt64() - intPtr.ToInt64()) + ", byte2: " + b2 + ", WholeStarter:" + intPtr.ToInt64(), new object[0]);
				}
				while ((b | b2) != 0)
				{
					intPtr2 += 1;
					// Stops the skip when the pair being read would reach past the end of the
					// table.
					if (intPtr2.ToInt64() + 1 > intPtr3.ToInt64())
					{
						MBLog.Logger.Fatal("isExcaliburCapableBIOS tried to access illegal address when skip double 0 in loop! string_offset:" + (intPtr2.ToInt64() - intPtr.ToInt64()) + ", lastoffset:" + (intPtr3.ToInt64() - intPtr.ToInt64()) + ", byte1:" + b + ", byte2:" + b2 + ", WholeStarter:" + intPtr.ToInt64(), new object[0]);
						break;
					}
					b = Marshal.ReadByte(intPtr2);
					b2 = Marshal.ReadByte(intPtr2 + 1);
				}
				intPtr2 += 2;
			}
			Marshal.FreeHGlobal(intPtr);
			return false;
		}

		/// <summary>
		/// Both outputs stay empty when the table cannot be read or no type 208 structure is found.
		/// The native call here has no catch for a missing DLL or entry point.
		/// </summary>
		public static void GetManufacturingDate(out string manufacture_date, out string first_poweron_date)
		{
			WinAPI.RawSMBIOSData rawSMBIOSData = default(WinAPI.RawSMBIOSData);
			WinAPI.SMBIOSHEADER sMBIOSHEADER = default(WinAPI.SMBIOSHEADER);
			WinAPI.Provider provider = WinAPI.Provider.RSMB;
			// The out parameters are set first, so every return path leaves them assigned.
			manufacture_date = string.Empty;
			first_poweron_date = string.Empty;
			int num = WinAPI.GetSystemFirmwareTable(provider, 0, IntPtr.Zero, 0);
			if (num <= 0)
			{
				return;
			}
			IntPtr intPtr = Marshal.AllocHGlobal(num);
			WinAPI.GetSystemFirmwareTable(provider, 0, intPtr, num);
			if (Marshal.GetLastWin32Error() != 0)
			{
				MBLog.Logger.Error("GetManufacturingDate GetSystemFirmwareTable failed {0}", new object[1]
				{
					Marshal.GetLastWin32Error()
				});
				Marshal.FreeHGlobal(intPtr);
				return;
			}
			rawSMBIOSData = (WinAPI.RawSMBIOSData)Marshal.PtrToStructure(intPtr, typeof(WinAPI.RawSMBIOSData));
			IntPtr intPtr2 = new IntPtr(intPtr.ToInt64() + 8);
			IntPtr intPtr3 = new IntPtr(intPtr.ToInt64() + rawSMBIOSData.Length);
			// Unlike the other two walks, this loop only checks that the current pointer is below
			// the end.
			while (intPtr2.ToInt64() < intPtr3.ToInt64())
			{
				byte[] array = new byte[1];
				sMBIOSHEADER = (WinAPI.SMBIOSHEADER)Marshal.PtrToStructure(intPtr2, typeof(WinAPI.SMBIOSHEADER));
				if (sMBIOSHEADER.Type.Equals((byte)208))
				{
					// The first date string starts 16 bytes from the start of the type 208
					// structure.
					intPtr2 += 16;
					// Copies one byte at a time and decodes it as UTF-8. It stops at a zero byte
					// or after 8 characters, whichever comes first.
					while (manufacture_date.Length < 8)
					{
						Marshal.Copy(intPtr2, array, 0, 1);
						if (array[0] == 0)
						{
							break;
						}
						manufacture_date += Encoding.UTF8.GetString(array, 0, 1);
						intPtr2 += 1;
					}
					// Steps over the byte that ended the first string, where the second string
					// starts.
					intPtr2 += 1;
					while (first_poweron_date.Length < 8)
					{
						Marshal.Copy(intPtr2, array, 0, 1);
						if (array[0] == 0)
						{
							break;
						}
						first_poweron_date += Encoding.UTF8.GetString(array, 0, 1);
						intPtr2 += 1;
					}
					intPtr2 += 1;
					// Only the first type 208 structure is read.
					break;
				}
				IntPtr intPtr4 = intPtr2 + (int)sMBIOSHEADER.Length;
				while ((Marshal.ReadByte(intPtr4) | Marshal.ReadByte(intPtr4 + 1)) != 0)
				{
					intPtr4 += 1;
				}
				intPtr4 += 2;
				intPtr2 = intPtr4;
			}
			Marshal.FreeHGlobal(intPtr);
		}

		/// <summary>
		/// True when an object of targetType that starts at startOffset ends at or before
		/// lastOffset. For example, start 100, size 4 and last 104 gives true, but last 103 gives
		/// false.
		/// </summary>
		private static bool isValidDataSpace(IntPtr startOffset, Type targetType, IntPtr lastOffset)
		{
			return startOffset.ToInt64() + Marshal.SizeOf(targetType) <= lastOffset.ToInt64();
		}
	}
}
