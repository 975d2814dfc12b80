/*
 * Attaches the process to its parent's console when standard output is not redirected, writes an
 * Enter keystroke into that console's input buffer, and frees the console again, logging failures
 * through Logger. AttachToParentConsole checks for redirection first and returns whether attaching
 * succeeded. SendEnterToConsoleInput has to run while still attached, because it opens the console
 * input through CONIN$, so it comes before DetachConsole.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using AppVolumes.Direct;

namespace AppVolumes
{
    internal class ConsoleUtils
    {
        private const int STD_OUTPUT_HANDLE = -11;
        private const int ERROR_INVALID_HANDLE = 6;

        private const uint GENERIC_WRITE = 0x40000000;
        private const uint FILE_SHARE_WRITE = 0x00000002;
        private const uint OPEN_EXISTING = 3;

        /// <summary>
        /// Event type for a key record in INPUT_RECORD.EventType, and the virtual-key code of the
        /// Enter key.
        /// </summary>
        private const ushort KEY_EVENT = 0x0001;
        private const ushort VK_RETURN = 0x0D;

        /// <summary>
        /// Passing -1 to AttachConsole selects the console of the parent process rather than a
        /// specific process id.
        /// </summary>
        private const int ATTACH_PARENT_PROCESS = -1;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool FreeConsole();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AttachConsole(int dwProcessId);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GetStdHandle(int nStdHandle);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetConsoleMode(IntPtr hConsoleHandle, out uint lpMode);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern SafeFileHandle CreateFileW(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool WriteConsoleInputW(SafeFileHandle hConsoleInput, [In] INPUT_RECORD[] lpBuffer, uint nLength, out uint lpNumberOfEventsWritten);

        /// <summary>
        /// Mirrors the native union layout: the two-byte EventType is followed by two bytes of
        /// padding, so the key event starts at offset 4; only the key-event member of the union is
        /// modelled.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, CharSet = CharSet.Unicode)]
        private struct INPUT_RECORD
        {
            [FieldOffset(0)] public ushort EventType;
            [FieldOffset(4)] public KEY_EVENT_RECORD KeyEvent;
        }

        /// <summary>
        /// Sequential layout matching the native key event; bKeyDown is an int because the native
        /// field is a four-byte BOOL.
        /// </summary>
        private struct KEY_EVENT_RECORD
        {
            public int bKeyDown;
            public ushort wRepeatCount;
            public ushort wVirtualKeyCode;
            public ushort wVirtualScanCode;
            public char UnicodeChar;
            public uint dwControlKeyState;
        }


        /// <summary>
        /// Failure is only logged; callers get no result and go on as if the console had been
        /// released.
        /// </summary>
        public static void DetachConsole()
        {
            if (!FreeConsole())
            {
                Logger.Log("DetachConsole: Failed to free console. Error: " + Marshal.GetLastWin32Error());
            }
        }

        /// <summary>
        /// A console screen handle accepts GetConsoleMode, while a file or pipe handle makes it
        /// fail with ERROR_INVALID_HANDLE; that difference is the test used here.
        /// </summary>
        private static bool IsStdOutRedirectedToFileOrPipe()
        {
            IntPtr stdHandle = GetStdHandle(STD_OUTPUT_HANDLE);
            // Zero means no standard output exists and -1 is INVALID_HANDLE_VALUE; in both cases
            // redirection cannot be told, so false lets the caller try to attach.
            if (stdHandle == IntPtr.Zero || stdHandle == new IntPtr(-1)) // Invalid handle value
            {
                return false; // Cannot determine; assume not redirected
            }

            uint mode;
            // A failure with any error code other than ERROR_INVALID_HANDLE also yields false.
            bool result = GetConsoleMode(stdHandle, out mode);

            // If GetConsoleMode succeeds, it's attached to a console
            if (result)
            {
                return false;
            }

            // If GetLastError returns ERROR_INVALID_HANDLE, it's redirected
            return Marshal.GetLastWin32Error() == ERROR_INVALID_HANDLE;
        }

        /// <summary>
        /// Returns true only when AttachConsole succeeded, and callers use that to decide whether
        /// to send Enter and detach later; redirected output skips attaching so file or pipe output
        /// is left alone.
        /// </summary>
        public static bool AttachToParentConsole()
        {
            // Check if STDOUT is redirected
            if (IsStdOutRedirectedToFileOrPipe())
            {
                return false; // No need to attach to console
            }

            bool consoleAttached = false;
            try
            {
                if (!AttachConsole(ATTACH_PARENT_PROCESS))
                {
                    Logger.Log("AttachToParentConsole: Failed to attach to parent console. Error: " + Marshal.GetLastWin32Error());
                    return false;
                }

                // Set before the cursor calls so that an exception while clearing the line still
                // reports the console as attached.
                consoleAttached = true;

                // Clear wrapper command line
                Console.SetCursorPosition(0, Console.CursorTop);
                // Overwrites the current row with one window-width of spaces, then moves back to
                // column 0, so the first output starts on a blank line.
                Console.Write(new string(' ', Console.WindowWidth));
                Console.SetCursorPosition(0, Console.CursorTop);
            }
            catch (Exception ex)
            {
                Logger.Log("AttachToParentConsole: Exception while attaching to parent console: " + ex.Message);
            }

            return consoleAttached;
        }

        /// <summary>
        /// Returns false when the input buffer cannot be opened, when fewer than two events are
        /// written, or on any exception, and true otherwise.
        /// </summary>
        public static bool SendEnterToConsoleInput()
        {
            try
            {
                // CONIN$ names the input buffer of the attached console; write access is enough
                // because events are only added, never read.
                using (SafeFileHandle consoleInput = CreateFileW("CONIN$", GENERIC_WRITE, FILE_SHARE_WRITE,
                                                                 IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero))
                {
                    if (consoleInput.IsInvalid)
                    {
                        Logger.Log("SendEnterToConsoleInput: Failed to open console input buffer. Error: " + Marshal.GetLastWin32Error());
                        return false;
                    }

                    // A key-down followed by a key-up for Enter, so whatever next reads this
                    // console input receives one complete Enter keypress.
                    INPUT_RECORD[] inputRecords = new INPUT_RECORD[2];
                    inputRecords[0].EventType = KEY_EVENT;
                    inputRecords[0].KeyEvent = new KEY_EVENT_RECORD
                    {
                        bKeyDown = 1,
                        wVirtualKeyCode = VK_RETURN,
                        UnicodeChar = '\r',
                        wRepeatCount = 1
                    };

                    inputRecords[1].EventType = KEY_EVENT;
                    inputRecords[1].KeyEvent = new KEY_EVENT_RECORD
                    {
                        bKeyDown = 0,
                        wVirtualKeyCode = VK_RETURN,
                        UnicodeChar = '\r',
                        wRepeatCount = 1
                    };

                    uint eventsWritten;
                    bool success = WriteConsoleInputW(consoleInput, inputRecords, 2, out eventsWritten);

                    // A partial write counts as failure as well, for example when one of the two
                    // events is written.
                    if (!success || eventsWritten != 2)
                    {
                        Logger.Log("SendEnterToConsoleInput: Failed to write to console input. Error: " + Marshal.GetLastWin32Error());
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log("SendEnterToConsoleInput: Exception while sending Enter key to console input: " + ex.Message);
                return false;
            }

            return true;
        }
    }
}
