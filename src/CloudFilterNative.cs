/*
 * Declares the Windows Cloud Filter API (cfapi.dll) for a sync provider: P/Invoke entry points,
 * the interop structs and enums they marshal, and two helpers that fill those structs.
 * RegisterSyncRoot builds a registration record and a policy record and passes both to
 * CfRegisterSyncRoot. CreatePlaceholder pins a UTF-8 identity buffer, describes one file and
 * creates it under a directory. Connect, disconnect, CfExecute and the callback delegate are
 * exposed for callers to drive directly. The native result comes back as a raw HRESULT int, except
 * in UnregisterSyncRoot, which turns any managed exception into -1.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace SolviDor.Windows
{
    public static class CloudFilterNative
    {
        /// <summary>
        /// Library name shared by every DllImport in this class.
        /// </summary>
        private const string CFAPI = "cfapi.dll";

        // --- P/INVOKE ---
        [DllImport(CFAPI, CharSet = CharSet.Unicode)]
        public static extern int CfRegisterSyncRoot(string SyncRootPath, in CF_SYNC_REGISTRATION Registration, in CF_SYNC_POLICIES Policies, uint RegisterFlags);

        [DllImport(CFAPI, CharSet = CharSet.Unicode)]
        public static extern int CfUnregisterSyncRoot(string SyncRootPath);

        /// <summary>
        /// Callback pointers in the table must come from delegates the caller keeps referenced for
        /// the whole connection, since the marshaller does not keep them alive. By cfapi convention
        /// the table ends with an entry of type CF_CALLBACK_TYPE_NONE.
        /// </summary>
        [DllImport(CFAPI, CharSet = CharSet.Unicode)]
        public static extern int CfConnectSyncRoot(string SyncRootPath, CF_CALLBACK_REGISTRATION[] CallbackTable, IntPtr CallbackContext, CF_CONNECT_FLAGS ConnectFlags, out CF_CONNECTION_KEY ConnectionKey);

        [DllImport(CFAPI)]
        public static extern int CfDisconnectSyncRoot(CF_CONNECTION_KEY ConnectionKey);

        /// <summary>
        /// [In, Out] copies each entry back after the call, so Result and CreateUsn become readable
        /// in the managed array.
        /// </summary>
        [DllImport(CFAPI, CharSet = CharSet.Unicode)]
        public static extern int CfCreatePlaceholders(string BaseDirectoryPath, [In, Out] CF_PLACEHOLDER_CREATE_INFO[] PlaceholderArray, uint PlaceholderCount, uint CreateFlags, out uint EntriesProcessed);

        // --- CfExecute ---
        [DllImport(CFAPI)]
        public static extern int CfExecute(in CF_OPERATION_INFO OpInfo, ref CF_OPERATION_PARAMETERS OpParams);

        // --- Wrappers ---
        // 1. Register & Unregister
        public static int RegisterSyncRoot(string path, string providerName, string version)
        {
            // ProviderId is a fixed GUID, so every root registered through this helper shares one
            // provider id. SyncRootIdentity stays zero with length 0.
            var reg = new CF_SYNC_REGISTRATION
            {
                StructSize = (uint)Marshal.SizeOf<CF_SYNC_REGISTRATION>(),
                ProviderName = providerName,
                ProviderVersion = version,
                ProviderId = Guid.Parse("A4644062-094D-4A23-86B6-C9E62C88998D")
            };

            // StructSize is taken from the managed layout, as in the registration record, so the
            // native side sees the size it checks against.
            var pol = new CF_SYNC_POLICIES
            {
                StructSize = (uint)Marshal.SizeOf<CF_SYNC_POLICIES>(),
                Hydration = new CF_HYDRATION_POLICY { Primary = 0, Modifier = 0 },
                // ALWAYS_FULL (3): Windows never asks for a folder's entries, which come from the
                // server's listing as placeholders.
                Population = new CF_POPULATION_POLICY { Primary = 3, Modifier = 0 },
                InSyncPolicy = 1,
                HardLinkPolicy = 0,
                PlaceholderManagementPolicy = 0
            };

            // Register flags are 0. The HRESULT is returned unchanged, so 0 means success and
            // negative values mean failure.
            return CfRegisterSyncRoot(path, reg, pol, 0);
        }

        public static int UnregisterSyncRoot(string path)
        {
            // Only managed exceptions, such as the library failing to load, become -1. A native
            // failure still arrives as its own HRESULT.
            try { return CfUnregisterSyncRoot(path); } catch { return -1; }
        }

        // 2. Create Placeholder (with Identity)
        public static int CreatePlaceholder(string dirPath, string fileName, string fileIdentity, long fileSize, DateTime modifiedUtc)
        {
            // The identity is stored as UTF-8 bytes: "abc" gives 3 bytes and a FileIdentityLength
            // of 3.
            byte[] idBytes = System.Text.Encoding.UTF8.GetBytes(fileIdentity);
            // Pinning stops the GC from moving the array while native code reads it through the
            // raw address stored in FileIdentity.
            GCHandle handle = GCHandle.Alloc(idBytes, GCHandleType.Pinned);

            try
            {
                // All four timestamps use the one modified time as a UTC FILETIME (100 ns ticks
                // since 1601). MARK_IN_SYNC makes the placeholder start out in sync.
                var info = new CF_PLACEHOLDER_CREATE_INFO
                {
                    RelativeFileName = fileName,
                    FsMetadata = new CF_FS_METADATA
                    {
                        FileSize = fileSize,
                        BasicInfo_FileAttributes = (uint)FileAttributes.Archive,
                        BasicInfo_LastWriteTime = modifiedUtc.ToFileTimeUtc(),
                        BasicInfo_CreationTime = modifiedUtc.ToFileTimeUtc(),
                        BasicInfo_LastAccessTime = modifiedUtc.ToFileTimeUtc(),
                        BasicInfo_ChangeTime = modifiedUtc.ToFileTimeUtc()
                    },
                    FileIdentity = handle.AddrOfPinnedObject(),
                    FileIdentityLength = (uint)idBytes.Length,
                    Flags = CF_PLACEHOLDER_CREATE_FLAGS.CF_PLACEHOLDER_CREATE_FLAG_MARK_IN_SYNC
                };

                // The native call takes an array and a count, so one file becomes a one-element
                // array with count 1.
                var infoArray = new[] { info };
                // fileName is relative to dirPath. EntriesProcessed and infoArray[0].Result are
                // not read, so only the returned HRESULT reports failure.
                return CfCreatePlaceholders(dirPath, infoArray, 1, 0, out _);
            }
            finally
            {
                // Freed in finally so the pin is released on success and on exception alike. The
                // buffer is pinned only for the duration of the call.
                handle.Free();
            }
        }

        // --- CALLBACK DELEGATES ---
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void CF_CALLBACK(in CF_CALLBACK_INFO callbackInfo, in CF_CALLBACK_PARAMETERS callbackParameters);

        // --- STRUCTS & ENUMS ---   
        [StructLayout(LayoutKind.Sequential)]
        public struct CF_CALLBACK_INFO
        {
            public uint StructSize;
            public CF_CONNECTION_KEY ConnectionKey;
            /// <summary>
            /// Carries the pointer that was passed as CallbackContext to CfConnectSyncRoot.
            /// </summary>
            public IntPtr CallbackContext;
            public IntPtr VolumeGuidName;
            public IntPtr VolumeDosName;
            public uint VolumeSerialNumber;
            public long SyncRootFileId;
            public IntPtr SyncRootIdentity;
            public uint SyncRootIdentityLength;
            public long FileId;
            public long FileSize;
            /// <summary>
            /// Points to the identity bytes given when the placeholder was created,
            /// FileIdentityLength bytes long.
            /// </summary>
            public IntPtr FileIdentity;
            public uint FileIdentityLength;
            public IntPtr NormalizedPath;
            /// <summary>
            /// Copied into CF_OPERATION_INFO.TransferKey when answering this request through
            /// CfExecute.
            /// </summary>
            public long TransferKey;
            public byte PriorityHint;
            public IntPtr CorrelationVector;
            public IntPtr ProcessInfo;
            public long RequestKey;
        }

        /// <summary>
        /// Explicit layout mimics the native union. ParamSize sits at 0, and the payload starts at
        /// 8 so its 8-byte members stay aligned.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct CF_CALLBACK_PARAMETERS
        {
            [FieldOffset(0)] public uint ParamSize;
            /// <summary>
            /// FetchData is the only union member declared for callback parameters.
            /// </summary>
            [FieldOffset(8)] public FETCH_DATA_STRUCT FetchData;

            public struct FETCH_DATA_STRUCT
            {
                public uint Flags;
                public long RequiredFileOffset;
                public long RequiredLength;
                public long OptionalFileOffset;
                public long OptionalLength;
                public long LastDehydrationTime;
                public long LastDehydrationReason;
            }
        }

        /// <summary>
        /// CF_CALLBACK_TYPE_NONE is written as unchecked -1 so the all-ones value fits the
        /// int-backed enum.
        /// </summary>
        public enum CF_CALLBACK_TYPE
        {
            CF_CALLBACK_TYPE_FETCH_DATA = 0,
            CF_CALLBACK_TYPE_VALIDATE_DATA = 1,
            CF_CALLBACK_TYPE_CANCEL_FETCH_DATA = 2,
            CF_CALLBACK_TYPE_FETCH_PLACEHOLDERS = 3,
            CF_CALLBACK_TYPE_CANCEL_FETCH_PLACEHOLDERS = 4,
            CF_CALLBACK_TYPE_NOTIFY_FILE_OPEN_COMPLETION = 5,
            CF_CALLBACK_TYPE_NOTIFY_FILE_CLOSE_COMPLETION = 6,
            CF_CALLBACK_TYPE_NOTIFY_DEHYDRATE = 7,
            CF_CALLBACK_TYPE_NOTIFY_DEHYDRATE_COMPLETION = 8,
            CF_CALLBACK_TYPE_NOTIFY_DELETE = 9,
            CF_CALLBACK_TYPE_NOTIFY_DELETE_COMPLETION = 10,
            CF_CALLBACK_TYPE_NOTIFY_RENAME = 11,
            CF_CALLBACK_TYPE_NOTIFY_RENAME_COMPLETION = 12,
            CF_CALLBACK_TYPE_NONE = unchecked((int)0xFFFFFFFF)
        }

        public struct CF_CALLBACK_REGISTRATION
        {
            public CF_CALLBACK_TYPE Type;
            /// <summary>
            /// Holds a native function pointer, for example from
            /// Marshal.GetFunctionPointerForDelegate on a CF_CALLBACK.
            /// </summary>
            public IntPtr Callback;
        }

        /// <summary>
        /// Opaque handle filled by CfConnectSyncRoot and passed back unchanged to
        /// CfDisconnectSyncRoot and CfExecute.
        /// </summary>
        public struct CF_CONNECTION_KEY { public IntPtr Internal; }

        [Flags]
        public enum CF_CONNECT_FLAGS
        {
            CF_CONNECT_FLAG_NONE = 0,
            CF_CONNECT_FLAG_REQUIRE_FULL_FILE_PATH = 0x4,
            CF_CONNECT_FLAG_REQUIRE_PROCESS_INFO = 0x2
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct CF_FS_METADATA
        {
            /// <summary>
            /// Times are FILETIME ticks, as CreatePlaceholder fills them from ToFileTimeUtc.
            /// </summary>
            public long BasicInfo_CreationTime;
            public long BasicInfo_LastAccessTime;
            public long BasicInfo_LastWriteTime;
            public long BasicInfo_ChangeTime;
            public uint BasicInfo_FileAttributes;
            public long FileSize;
        }

        public struct CF_HYDRATION_POLICY
        {
            public ushort Primary;
            public ushort Modifier;
        }

        /// <summary>
        /// Describes which request a CfExecute call answers. Type selects the operation, and the
        /// keys come from the matching CF_CALLBACK_INFO.
        /// </summary>
        public struct CF_OPERATION_INFO
        {
            public uint StructSize;
            public CF_OPERATION_TYPE Type;
            public CF_CONNECTION_KEY ConnectionKey;
            public long TransferKey;
            public IntPtr CorrelationVector;
            public IntPtr SyncStatus;
            public IntPtr RequestKey;
        }

        [StructLayout(LayoutKind.Explicit)]
        public struct CF_OPERATION_PARAMETERS
        {
            [FieldOffset(0)] public uint ParamSize;
            /// <summary>
            /// TransferData is the only union member declared. Buffer points to Length bytes meant
            /// for file offset Offset, and CompletionStatus reports the outcome.
            /// </summary>
            [FieldOffset(8)] public TRANSFER_DATA_STRUCT TransferData;
            public struct TRANSFER_DATA_STRUCT
            {
                public uint Flags;
                public int CompletionStatus;
                public IntPtr Buffer;
                public long Offset;
                public long Length;
            }
        }

        public enum CF_OPERATION_TYPE
        {
            CF_OPERATION_TYPE_TRANSFER_DATA = 0,
            CF_OPERATION_TYPE_RETRIEVE_DATA = 1,
            CF_OPERATION_TYPE_ACK_DATA = 2,
            CF_OPERATION_TYPE_RESTART_HYDRATION = 3,
            CF_OPERATION_TYPE_TRANSFER_PLACEHOLDERS = 4,
            CF_OPERATION_TYPE_ACK_DEHYDRATE = 5,
            CF_OPERATION_TYPE_ACK_DELETE = 6,
            CF_OPERATION_TYPE_ACK_RENAME = 7
        }

        /// <summary>
        /// Flag values combine bitwise. CreatePlaceholder sets only MARK_IN_SYNC.
        /// </summary>
        [Flags]
        public enum CF_PLACEHOLDER_CREATE_FLAGS
        {
            CF_PLACEHOLDER_CREATE_FLAG_NONE = 0,
            CF_PLACEHOLDER_CREATE_FLAG_DISABLE_ON_DEMAND_POPULATION = 0x1,
            CF_PLACEHOLDER_CREATE_FLAG_MARK_IN_SYNC = 0x2,
            CF_PLACEHOLDER_CREATE_FLAG_SUPERSEDE = 0x4,
            CF_PLACEHOLDER_CREATE_FLAG_ALWAYS_FULL = 0x8
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct CF_PLACEHOLDER_CREATE_INFO
        {
            [MarshalAs(UnmanagedType.LPWStr)] public string RelativeFileName;
            public CF_FS_METADATA FsMetadata;
            public IntPtr FileIdentity;
            public uint FileIdentityLength;
            public CF_PLACEHOLDER_CREATE_FLAGS Flags;
            /// <summary>
            /// Written back per entry after CfCreatePlaceholders because the array parameter is
            /// [In, Out].
            /// </summary>
            public int Result;
            public long CreateUsn;
        }

        public struct CF_POPULATION_POLICY
        {
            public ushort Primary;
            public ushort Modifier;
        }

        public struct CF_SYNC_POLICIES
        {
            public uint StructSize;
            public CF_HYDRATION_POLICY Hydration;
            public CF_POPULATION_POLICY Population;
            /// <summary>
            /// Set to 1 by RegisterSyncRoot.
            /// </summary>
            public uint InSyncPolicy;
            public uint HardLinkPolicy;
            public uint PlaceholderManagementPolicy;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct CF_SYNC_REGISTRATION
        {
            public uint StructSize;
            [MarshalAs(UnmanagedType.LPWStr)] public string ProviderName;
            [MarshalAs(UnmanagedType.LPWStr)] public string ProviderVersion;
            /// <summary>
            /// Left zero by RegisterSyncRoot, with a length of 0.
            /// </summary>
            public IntPtr SyncRootIdentity;
            public uint SyncRootIdentityLength;
            public IntPtr FileIdentity;
            public uint FileIdentityLength;
            public Guid ProviderId;
        }
    }
}
