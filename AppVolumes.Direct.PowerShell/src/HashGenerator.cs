using System;
using System.Runtime.InteropServices;

namespace AppVolumes.Direct.PowerShell
{
    internal class HashGenerator {
        // Define the HASH_STRING_ALGORITHM_X65599 constant
        private const uint HASH_STRING_ALGORITHM_X65599 = 0;

        // Define the UNICODE_STRING structure
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct UNICODE_STRING
        {
            public ushort Length;
            public ushort MaximumLength;
            public IntPtr Buffer;
        }

        // Define the RtlInitUnicodeString function from ntdll.dll
        [DllImport("ntdll.dll", CharSet = CharSet.Unicode)]
        public static extern void RtlInitUnicodeString(
            ref UNICODE_STRING DestinationString,
            string SourceString
        );

        // Define the RtlHashUnicodeString function from ntdll.dll
        [DllImport("ntdll.dll")]
        public static extern uint RtlHashUnicodeString(
            ref UNICODE_STRING String,
            bool CaseInSensitive,
            uint HashAlgorithm,
            out uint HashValue
        );

        // Define the GenerateHash method to encapsulate hash generation logic
        public static bool GenerateHash(string strInputData, ref ulong ulhashValue)
        {
            // RtlInitUnicodeString points Buffer at the managed string instead of copying it, so
            // the struct is only valid during this call.
            UNICODE_STRING unicodeString = new UNICODE_STRING();
            RtlInitUnicodeString(ref unicodeString, strInputData);
            // Returns an NTSTATUS where 0 is success; case-insensitive, so "ABC" and "abc" hash to
            // the same value.
            uint hashValue;
            uint status = RtlHashUnicodeString(
                                ref unicodeString,
                                true,
                                HASH_STRING_ALGORITHM_X65599,
                                out hashValue
                           );
            ulhashValue = hashValue;

            if (status == 0)
            {
                // Logs the hash on success; ulhashValue is set from the 32-bit hash whatever the
                // status.
                Logger.Log($"Hash value: {ulhashValue}");
                return true;
            }
            else
            {
                Logger.Log($"Failed to hash the string. Status: {status}");
                return false;
            }
        }
    }
}
