/*
 * Runs the client side of a Windows SSPI handshake. Initialize looks up the named package,
 * allocates one output buffer sized to its largest token and, unless defaults apply, builds an
 * explicit identity from user name and password. Each Authenticate call acquires the outbound
 * credential handle until a call gets through, feeds the server's last token to
 * InitializeSecurityContext and returns the token to send next; IsComplete turns true when the
 * status asks for no further round. The m_Did flags record which native handles exist so
 * ReleaseResources releases only those. Initialize must precede Authenticate, and ReleaseResources
 * follows the last call.
 */
using System;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Net.Sockets;

internal sealed class SspiClient
{
	private bool m_DidKeyExchange;
	private bool m_DidAcquireCredentials;
	private bool m_DidHandshake;
	private SspiNative.SecHandle m_CredentialHandle;
	private SspiNative.SecHandle m_ContextHandle;
	private uint m_maxTokenSize;
	private SspiNative.AuthIdentity m_identity;
	/// <summary>
	/// Allocated once in Initialize and reused by every Authenticate call; each returned token is
	/// copied out of it.
	/// </summary>
	private IntPtr m_outputBuffer = IntPtr.Zero;
	private string m_packageName = "";
	private IntPtr m_expiry = IntPtr.Zero;
	private IntPtr m_pAuthIdentity = IntPtr.Zero;

	public SspiClient()
	{
	}

	public void Initialize(string securityPackageName, string domainUser, string domainPass)
	{
		m_packageName = securityPackageName;

		// query package info
		IntPtr packageInfoPointer = IntPtr.Zero;
		int status = SspiNative.QuerySecurityPackageInfo(securityPackageName, ref packageInfoPointer);

		if (status != SspiNative.SuccessCode) {
			throw new Win32Exception(status);
		}

		// fill package
		SspiNative.PackageInfo securityPackage = (SspiNative.PackageInfo)Marshal.PtrToStructure(packageInfoPointer, typeof(SspiNative.PackageInfo));
		// The package structure is copied to managed memory before the native block is freed;
		// swapping these two steps would read freed memory.
		SspiNative.FreeContextBuffer(packageInfoPointer);

		// copy token size for handshakes
		m_maxTokenSize = securityPackage.MaxTokenSize;
		// Sizing from the package's maximum token lets any single output token fit.
		m_outputBuffer = Marshal.AllocHGlobal((int)m_maxTokenSize + 1);

		// set credentials
		PrepareCredentials(domainUser, domainPass);
	}

	private void PrepareCredentials(string user, string pass)
	{
		// if not set, use default credentials
		if (string.Compare(user, "NTLM", true) == 0 && string.Compare(pass, "NTLM", true) == 0)
		{
			return;
		}

		// no user and pass? also us default
		if (string.IsNullOrEmpty(user) && string.IsNullOrEmpty(pass))
		{
			return;
		}

		m_identity.IdentityFlags = (uint)SspiNative.IdentityUnicodeFlag;

		string username = user;
		string domain = "";

		// split user by domain
		int index = user.IndexOfAny("\\/".ToCharArray());
		if (index != -1)
		{
			domain = user.Substring(0, index).Trim();
			username = user.Substring(index + 1).Trim();
		}
		// check also mail format
		else if ((index = user.IndexOf('@')) != -1)
		{
			username = user.Substring(0, index).Trim();
			domain = user.Substring(index + 1).Trim();
		}

		// copy data
		m_identity.User = Marshal.StringToBSTR(username);
		// Lengths count characters, not bytes, matching the Unicode identity flag set above.
		m_identity.UserLength = (uint)username.Length;
		// An empty domain stays a null pointer, which ReleaseResources checks before freeing.
		m_identity.Domain = domain.Length == 0 ? IntPtr.Zero : Marshal.StringToBSTR(domain);
		m_identity.DomainLength = (uint)domain.Length;
		m_identity.Password = Marshal.StringToBSTR(pass);
		m_identity.PasswordLength = (uint)pass.Length;

		// The unmanaged block holds the BSTR pointers, not the strings, so those BSTRs must stay
		// alive until the credential handle has been acquired.
		m_pAuthIdentity = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SspiNative.AuthIdentity)));
		Marshal.StructureToPtr(m_identity, m_pAuthIdentity, false);
	}

	private void PrepareContext()
	{
		if (m_DidKeyExchange)
			return;
		// The same block serves as the expiry output for AcquireCredentialsHandle and every later
		// InitializeSecurityContext call; ReleaseResources frees it.
		m_expiry = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SspiNative.AuthIdentityBuffer)) * 2);
		int status = SspiNative.AcquireCredentialsHandle(null, m_packageName, SspiNative.CredentialUseOutbound, IntPtr.Zero, m_pAuthIdentity, IntPtr.Zero, IntPtr.Zero, ref m_CredentialHandle, m_expiry);
		// A negative status means failure, while success and informational codes are both zero or
		// positive.
		if (status < 0)
		{
			throw new Win32Exception(status);
		}
		m_DidAcquireCredentials = true;
	}

	/// <summary>
	/// Gets a value indicating whether the authentication handshake is complete.
	/// </summary>
	/// <value>
	///   <c>true</c> if the handshake is complete; otherwise, <c>false</c>.
	/// </value>
	public bool IsComplete { get; private set; }

	/// <summary>
	/// Generates authentication data for sending to the server.
	/// </summary>
	/// <param name="payload">The response from the server; null for initial request.</param>
	/// <returns>The data to be transfered.</returns>
	public byte[] Authenticate(byte[] payload)
	{
		PrepareContext();

		uint attributes = 0;
		uint contextRequest = 0;
		int status = 0;

		IntPtr inSecurityBufferDescriptorPointer = IntPtr.Zero;
		IntPtr outSecurityBufferDescriptorPointer = IntPtr.Zero;
		IntPtr payloadPointer = IntPtr.Zero;

		try {
			// Prepare incoming data
			if (payload != null && payload.Length > 0)
			{
				// The server token is copied into unmanaged memory for the native call and freed
				// in the finally block, since the input entry only points at it.
				payloadPointer = Marshal.AllocHGlobal(payload.Length + 1);
				Marshal.Copy(payload, 0, payloadPointer, payload.Length);

				SecBufferList inputBuffers = new SecBufferList();
				inputBuffers.AddBuffer(new SspiNative.SecBuffer
				{
					Size = (uint)payload.Length,
					Type = SspiNative.TokenBufferType,
					Buffer = payloadPointer
				});

				// The input descriptor exists only when the server sent data; otherwise the
				// pointer stays zero and the first-call branch passes no input.
				inSecurityBufferDescriptorPointer = inputBuffers.ToDescriptorPointer(0);
			}

			// Prepare outgoing data
			SecBufferList outputBuffers = new SecBufferList();
			// Size is reset to full capacity on every call because the native call overwrites it
			// with the length of the token it wrote.
			SspiNative.SecBuffer securityBuffer = new SspiNative.SecBuffer
			{
				Size = m_maxTokenSize,
				Type = SspiNative.TokenBufferType,
				Buffer = m_outputBuffer
			};

			outputBuffers.AddBuffer(securityBuffer);
			outSecurityBufferDescriptorPointer = outputBuffers.ToDescriptorPointer(0);

			// After the first exchange the existing context is passed in and updated in place; the
			// first call passes no context and no input so a new context is created.
			if (m_DidKeyExchange)
			{
				status = SspiNative.InitializeSecurityContext(ref m_CredentialHandle, ref m_ContextHandle, IntPtr.Zero, contextRequest, 0, SspiNative.NativeDataRepresentation, inSecurityBufferDescriptorPointer, 0, ref m_ContextHandle, outSecurityBufferDescriptorPointer, ref attributes, m_expiry);
			}
			else
			{
				status = SspiNative.InitializeSecurityContext(ref m_CredentialHandle, IntPtr.Zero, IntPtr.Zero, contextRequest, 0, SspiNative.NativeDataRepresentation, IntPtr.Zero, 0, ref m_ContextHandle, outSecurityBufferDescriptorPointer, ref attributes, m_expiry);
			}

			if (status < 0)
			{
				throw new Win32Exception(status);
			}

			// Set before the completion step so ReleaseResources still deletes the context if
			// CompleteAuthToken throws.
			m_DidHandshake = true;

			// check for completion
			if (status == (int)SspiNative.CompleteNeededCode || status == (int)SspiNative.CompleteAndContinueCode)
			{
				int completeStatus = SspiNative.CompleteAuthToken(ref m_ContextHandle, outSecurityBufferDescriptorPointer);
				if (completeStatus < 0)
				{
					throw new Win32Exception(completeStatus);
				}
			}

			//parse response
			securityBuffer = (SspiNative.SecBuffer)Marshal.PtrToStructure(((SspiNative.SecBufferDescriptor)Marshal.PtrToStructure(outSecurityBufferDescriptorPointer, typeof(SspiNative.SecBufferDescriptor))).Buffers, typeof(SspiNative.SecBuffer));

			if (!m_DidKeyExchange)
			{
				m_DidKeyExchange = true;
			}

			// ContinueNeededCode and CompleteAndContinueCode leave IsComplete false, so the caller
			// sends this token and calls again with the server's reply.
			IsComplete = status != (int)SspiNative.ContinueNeededCode && status != (int)SspiNative.CompleteAndContinueCode;

			byte[] response = new byte[(int)securityBuffer.Size];
			// Copying out matters because the next call reuses and overwrites the shared output
			// buffer.
			Marshal.Copy(m_outputBuffer, response, 0, response.Length);
			return response;
		}
		finally {
			// The finally block frees both descriptors with their entry arrays, and the payload
			// copy, even when a native call threw.
			if (inSecurityBufferDescriptorPointer != IntPtr.Zero)
			{
				SecBufferList.FreeDescriptorPointer(ref inSecurityBufferDescriptorPointer);
			}

			if (outSecurityBufferDescriptorPointer != IntPtr.Zero)
			{
				SecBufferList.FreeDescriptorPointer(ref outSecurityBufferDescriptorPointer);
			}

			if (payloadPointer != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(payloadPointer);
			}
		}
	}

	public void ReleaseResources()
	{
		if (m_outputBuffer != IntPtr.Zero)
		{
			Marshal.FreeHGlobal(m_outputBuffer);
			m_outputBuffer = IntPtr.Zero;
		}

		if (m_pAuthIdentity != IntPtr.Zero)
		{
			Marshal.FreeHGlobal(m_pAuthIdentity);
			m_pAuthIdentity = IntPtr.Zero;
		}

		if (m_expiry != IntPtr.Zero)
		{
			Marshal.FreeHGlobal(m_expiry);
			m_expiry = IntPtr.Zero;
		}

		// The context is deleted only if a call created it, and the credential handle freed only
		// if it was acquired.
		if (m_DidHandshake)
		{
			SspiNative.DeleteSecurityContext(ref m_ContextHandle);
			m_DidHandshake = false;
		}

		if (m_DidAcquireCredentials)
		{
			SspiNative.FreeCredentialsHandle(ref m_CredentialHandle);
			m_DidAcquireCredentials = false;
		}

		// These BSTRs come from PrepareCredentials; each is zero when default credentials were
		// used.
		if (m_identity.User != IntPtr.Zero)
		{
			Marshal.FreeBSTR(m_identity.User);
		}

		if (m_identity.Domain != IntPtr.Zero)
		{
			Marshal.FreeBSTR(m_identity.Domain);
		}

		if (m_identity.Password != IntPtr.Zero)
		{
			Marshal.FreeBSTR(m_identity.Password);
		}
	}
}
