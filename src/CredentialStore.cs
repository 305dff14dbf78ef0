/*
 * Reads a generic credential from Windows Credential Manager through advapi32 and returns its blob
 * as trimmed UTF-8 text, freeing the native buffer once a read has succeeded.
 */
using System;
using System.Runtime.InteropServices;

namespace SolviDor.Windows
{
    /// <summary>
    /// Reads a token stored as a generic credential in Windows Credential Manager.
    /// </summary>
    public static class CredentialStore
    {
        /// <summary>
        /// The type passed to CredReadW, which finds a credential only when both its target name
        /// and its type match.
        /// </summary>
        private const uint CRED_TYPE_GENERIC = 1;

        // Matches the native CREDENTIAL struct layout from wincred.h.
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct CREDENTIAL
        {
            public uint Flags;
            public uint Type;
            public IntPtr TargetName;
            public IntPtr Comment;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
            /// <summary>
            /// The blob size is counted in bytes, not characters, and ReadToken copies exactly this
            /// many bytes.
            /// </summary>
            public uint CredentialBlobSize;
            public IntPtr CredentialBlob;
            public uint Persist;
            public uint AttributeCount;
            public IntPtr Attributes;
            public IntPtr TargetAlias;
            public IntPtr UserName;
        }

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "CredReadW")]
        private static extern bool CredReadW(string target, uint type, uint reservedFlag, out IntPtr credentialPtr);

        [DllImport("advapi32.dll", EntryPoint = "CredFree", SetLastError = true)]
        private static extern void CredFree(IntPtr buffer);

        /// <summary>
        /// Reads and UTF-8-decodes the credential blob stored for `target`.
        /// Returns null if the credential is missing, advapi32 is unavailable,
        /// or the value is empty.
        /// </summary>
        public static string? ReadToken(string target)
        {
            try
            {
                // A false return, whether for a missing credential or any other failure, gives
                // null without the error code being read.
                if (!CredReadW(target, CRED_TYPE_GENERIC, 0, out IntPtr credPtr))
                {
                    return null;
                }

                try
                {
                    // Copies the native struct into managed memory. The blob pointer inside it
                    // still points into the native buffer, so the blob must be read before
                    // CredFree runs.
                    var cred = Marshal.PtrToStructure<CREDENTIAL>(credPtr);
                    if (cred.CredentialBlob == IntPtr.Zero || cred.CredentialBlobSize == 0)
                    {
                        return null;
                    }

                    byte[] bytes = new byte[cred.CredentialBlobSize];
                    Marshal.Copy(cred.CredentialBlob, bytes, 0, bytes.Length);
                    // Example: a blob holding " abc" followed by a newline returns "abc", while a
                    // blob holding only whitespace returns null.
                    string token = System.Text.Encoding.UTF8.GetString(bytes).Trim();
                    return token.Length == 0 ? null : token;
                }
                finally
                {
                    // Runs after the copy on every path, including the early null return for an
                    // empty blob.
                    CredFree(credPtr);
                }
            }
            catch (DllNotFoundException)
            {
                return null;
            }
            catch (EntryPointNotFoundException)
            {
                return null;
            }
        }
    }
}
