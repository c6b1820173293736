/*
 * Declares P/Invoke entry points into Secur32.dll together with the sequential-layout structures
 * and constants they exchange. Overloads of AcquireCredentialsHandle and InitializeSecurityContext
 * bind the same native function with different marshalling for one parameter, an IntPtr, a string
 * or a ref structure, so callers can pass a null pointer on a first call and a live handle
 * afterwards. The structures mirror native layouts field by field, so their field order and types
 * must not change. Constants are static read-only fields.
 */
using System;
using System.Runtime.InteropServices;

internal class SspiNative
{
	/// <summary>
	/// The library allocates the package information block; callers copy what they need and then
	/// release it with FreeContextBuffer.
	/// </summary>
	[DllImport("Secur32.dll", EntryPoint = "QuerySecurityPackageInfoW", CharSet = CharSet.Unicode, SetLastError = true)]
	public static extern int QuerySecurityPackageInfo(string packageName, ref IntPtr packageInfo);

	[DllImport("Secur32.dll", EntryPoint = "FreeContextBuffer", CharSet = CharSet.Auto, SetLastError = true)]
	public static extern int FreeContextBuffer(IntPtr buffer);

	/// <summary>
	/// authData as IntPtr lets a caller pass IntPtr.Zero or an already marshalled AuthIdentity
	/// block, as SspiClient does.
	/// </summary>
	[DllImport("Secur32.dll", EntryPoint = "AcquireCredentialsHandleW", CharSet = CharSet.Unicode, SetLastError = true)]
	public static extern int AcquireCredentialsHandle(string principal, string package, uint credentialUse, IntPtr logonId, IntPtr authData, IntPtr getKeyFunction, IntPtr getKeyArgument, ref SecHandle credential, IntPtr expiry);

	/// <summary>
	/// Binds the same function with the credential structure passed by reference, so the marshaller
	/// copies it in and out.
	/// </summary>
	[DllImport("Secur32.dll", EntryPoint = "AcquireCredentialsHandleW", CharSet = CharSet.Unicode, SetLastError = true)]
	public static extern int AcquireCredentialsHandle(string principal, string package, uint credentialUse, IntPtr logonId, ref SchannelCredential authData, IntPtr getKeyFunction, IntPtr getKeyArgument, ref SecHandle credential, IntPtr expiry);

	[DllImport("Secur32.dll", EntryPoint = "InitializeSecurityContextW", CharSet = CharSet.Unicode, SetLastError = true)]
	public static extern int InitializeSecurityContext(ref SecHandle credential, IntPtr context, string targetName, uint contextRequest, uint reserved1, uint targetDataRepresentation, IntPtr input, uint reserved2, ref SecHandle newContext, IntPtr output, ref uint contextAttributes, IntPtr expiry);

	/// <summary>
	/// IntPtr for context and target name allows IntPtr.Zero on the first call, when no context
	/// exists yet.
	/// </summary>
	[DllImport("Secur32.dll", EntryPoint = "InitializeSecurityContextW", CharSet = CharSet.Unicode, SetLastError = true)]
	public static extern int InitializeSecurityContext(ref SecHandle credential, IntPtr context, IntPtr targetName, uint contextRequest, uint reserved1, uint targetDataRepresentation, IntPtr input, uint reserved2, ref SecHandle newContext, IntPtr output, ref uint contextAttributes, IntPtr expiry);

	/// <summary>
	/// The ref context form serves later calls; the same handle variable may be passed as both
	/// context and newContext.
	/// </summary>
	[DllImport("Secur32.dll", EntryPoint = "InitializeSecurityContextW", CharSet = CharSet.Unicode, SetLastError = true)]
	public static extern int InitializeSecurityContext(ref SecHandle credential, ref SecHandle context, IntPtr targetName, uint contextRequest, uint reserved1, uint targetDataRepresentation, IntPtr input, uint reserved2, ref SecHandle newContext, IntPtr output, ref uint contextAttributes, IntPtr expiry);

	/// <summary>
	/// Takes a pointer to an output descriptor, used when InitializeSecurityContext reports that
	/// the token needs completing.
	/// </summary>
	[DllImport("Secur32.dll", EntryPoint = "CompleteAuthToken", CharSet = CharSet.Unicode, SetLastError = true)]
	public static extern int CompleteAuthToken(ref SecHandle context, IntPtr token);

	/// <summary>
	/// Each handle released here must have been created earlier, which SspiClient tracks with its
	/// flags.
	/// </summary>
	[DllImport("Secur32.dll", EntryPoint = "DeleteSecurityContext", CharSet = CharSet.Unicode, SetLastError = true)]
	public static extern int DeleteSecurityContext(ref SecHandle context);

	[DllImport("Secur32.dll", EntryPoint = "FreeCredentialsHandle", CharSet = CharSet.Unicode, SetLastError = true)]
	public static extern int FreeCredentialsHandle(ref SecHandle credential);

	/// <summary>
	/// Fills a ContextSizes structure passed by reference.
	/// </summary>
	[DllImport("Secur32.dll", EntryPoint = "QueryContextAttributes", CharSet = CharSet.Unicode, SetLastError = true)]
	public static extern int QueryContextAttributes(ref SecHandle context, uint attribute, ref ContextSizes buffer);

	/// <summary>
	/// Both message calls take a pointer to a buffer descriptor describing the message buffers.
	/// </summary>
	[DllImport("Secur32.dll", EntryPoint = "EncryptMessage", CharSet = CharSet.Unicode, SetLastError = true)]
	public static extern int EncryptMessage(ref SecHandle context, uint qualityOfProtection, IntPtr message, uint sequenceNumber);

	[DllImport("Secur32.dll", EntryPoint = "DecryptMessage", CharSet = CharSet.Unicode, SetLastError = true)]
	public static extern int DecryptMessage(ref SecHandle context, IntPtr message, uint sequenceNumber, ref uint qualityOfProtection);

	public SspiNative()
	{
	}

	public static readonly string ProviderName = "Microsoft Unified Security Protocol Provider";
	public static readonly uint ClientBufferSize = 41984u;
	public static readonly uint ContextFlagDelegate = 1u;
	public static readonly uint CredentialUseOutbound = 2u;
	public static readonly uint ContextFlagMutual = 3u;
	public static readonly uint CredentialUseDefault = 4u;
	public static readonly uint ErrorMaskBase = 0xF0000000u;
	public static readonly uint ContextFlagSequenceDetect = 16u;
	public static readonly uint ContextFlagConfidentiality = 8u;
	public static readonly uint ContextFlagIntegrity = 16u;
	public static readonly uint ContextFlagUseSessionKey = 32u;
	/// <summary>
	/// Combined flags are bitwise ORs of the named flags; with these values 16 | 32 gives 48.
	/// </summary>
	public static readonly uint ContextFlagIntegrityOrSession = ContextFlagIntegrity | ContextFlagUseSessionKey;
	public static readonly uint ContextFlagExtendedError = 4u;
	public static readonly uint ContextFlagAllocateMemory = 64u;
	public static readonly uint ContextFlagDatagram = 128u;
	/// <summary>
	/// With these values 64 | 128 gives 192.
	/// </summary>
	public static readonly uint ContextFlagMemoryOrDatagram = ContextFlagAllocateMemory | ContextFlagDatagram;
	public static readonly uint ContextFlagStreamOne = 4u;
	public static readonly uint ContextFlagStreamTwo = 8u;
	/// <summary>
	/// With these values 4 | 8 gives 12.
	/// </summary>
	public static readonly uint ContextFlagStreamCombined = ContextFlagStreamOne | ContextFlagStreamTwo;

	// status codes
	public static readonly uint SuccessCode = 0u;
	/// <summary>
	/// Status codes are stored as uint while native calls return int, so comparisons need an int
	/// cast, as SspiClient does.
	/// </summary>
	public static readonly uint ContinueNeededCode = 590610u;
	public static readonly uint CompleteAndContinueCode = 590612u;
	public static readonly uint CompleteNeededCode = 590611u;
	/// <summary>
	/// This value exceeds int.MaxValue, so its int form is negative and counts as a failure under a
	/// status &lt; 0 test.
	/// </summary>
	public static readonly uint NoCredentialsCode = 2148074254u;
	public static readonly uint ExtendedContinueCode = 590624u;
	public static readonly uint ExtendedCompleteCode = 590625u;

	public static readonly uint CredentialsUsageFlag = 4u;
	public static readonly uint CredentialUseInbound = 2u;
	public static readonly uint ContextFlagCredentialOnly = 8u;
	public static readonly uint ContextFlagRepresentation = 4u;
	public static readonly uint ContextFlagConnection = 16u;
	public static readonly uint ContextFlagChannelBindings = 256u;
	public static readonly uint CredentialFlagSecureUse = 16384u;
	public static readonly uint CredentialFlagAutoCreds = 32768u;
	public static readonly uint NativeDataRepresentation = 16u;

	// buffer descriptor version and buffer types
	public static readonly uint DescriptorVersion = 0u;
	public static readonly uint EmptyBufferType = 0u;
	public static readonly uint DataBufferType = 1u;
	public static readonly uint TokenBufferType = 2u;
	public static readonly uint ExtraBufferType = 5u;
	public static readonly uint StreamTrailerBufferType = 6u;
	public static readonly uint MissingBufferType = 4u;

	public static readonly uint SchannelProtocolFlags = 89u;
	public static readonly int IdentityUnicodeFlag = 2;

	/// <summary>
	/// Structure holding information about a package.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct PackageInfo
	{
		/// <summary>
		/// SspiClient reads only MaxTokenSize; PackageName and Comment point into the
		/// library-allocated block and are invalid once it is freed.
		/// </summary>
		public uint Capabilities;
		public ushort Version;
		public ushort RpcId;
		public uint MaxTokenSize;
		public IntPtr PackageName;
		public IntPtr Comment;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct PointerLength
	{
		public IntPtr Buffer;
		public uint Length;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct ReplyBuffer
	{
		public uint Count;
		public IntPtr Pointer;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct ContextAttributes
	{
		public uint Version;
		public uint Flags;
		public uint Reserved;
		public IntPtr Link;
		public uint Size;
		public IntPtr First;
		public IntPtr Second;
		public IntPtr Third;
		public IntPtr Fourth;
		public IntPtr Fifth;
	}

	/// <summary>
	/// Structure holding sizes.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct ContextSizes
	{
		/// <summary>
		/// Filled by QueryContextAttributes through the ref overload.
		/// </summary>
		public uint HeaderSize;
		public uint TrailerSize;
		public uint MaxMessageSize;
		public uint Reserved;
		public uint BlockSize;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct SchannelCredential
	{
		/// <summary>
		/// Passed by reference through the second AcquireCredentialsHandle overload.
		/// </summary>
		public uint Version;
		public uint CredFormat;
		public IntPtr CertCount;
		public IntPtr CertPointer;
		public uint RootStoreCount;
		public IntPtr RootStore;
		public uint AlgorithmCount;
		public IntPtr Algorithms;
		public uint Protocols;
		public uint Flags;
		public uint ExtraFlags;
		public uint MinimumVersion;
		public uint MaximumVersion;
		public uint Reserved;
	}

	/// <summary>
	/// Structure holding credentials.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct AuthIdentity
	{
		/// <summary>
		/// String pointers with their character counts; IdentityFlags tells the native side which
		/// string encoding the pointers hold.
		/// </summary>
		public IntPtr User;
		public uint UserLength;
		public IntPtr Domain;
		public uint DomainLength;
		public IntPtr Password;
		public uint PasswordLength;
		public uint IdentityFlags;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct SecBuffer
	{
		/// <summary>
		/// On input Size is the capacity of Buffer; on output native code writes the length it
		/// used, which SspiClient relies on.
		/// </summary>
		public uint Size;
		public uint Type;
		public IntPtr Buffer;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct SecBufferDescriptor
	{
		public uint Version;
		/// <summary>
		/// Number of SecBuffer entries stored contiguously at Buffers.
		/// </summary>
		public uint Count;
		public IntPtr Buffers;
	}

	/// <summary>
	/// Structure holding a security handle.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct SecHandle
	{
		/// <summary>
		/// Two pointer-sized values treated as an opaque handle and passed by reference to every
		/// call that takes a context or credential.
		/// </summary>
		public IntPtr Lower;
		public IntPtr Upper;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct AuthIdentityBuffer
	{
		/// <summary>
		/// SspiClient uses this structure only for its marshalled size when allocating the expiry
		/// block.
		/// </summary>
		private uint Version;
		private int Count;
		private IntPtr Buffers;
	}
}
