/*
 * Collects SecBuffer entries in a managed list and marshals them into unmanaged memory as a buffer
 * descriptor plus a contiguous array of entries, the form the native security calls take.
 * ToDescriptorPointer allocates both the entry array and the descriptor and pairs with
 * FreeDescriptorPointer; ToDescriptor returns the descriptor by value with only the array
 * allocated and pairs with FreeDescriptor. ReadBuffers copies entries back out of a descriptor
 * that native code may have updated. Each entry copies only its Buffer pointer, so the memory it
 * points at stays owned by whoever allocated it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

internal class SecBufferList
{
	public void AddBuffer(SspiNative.SecBuffer item)
	{
		m_Buffers.Add(item);
	}

	public void ClearBuffers()
	{
		m_Buffers.Clear();
	}

	public IntPtr ToDescriptorPointer(uint version)
	{
		// Entries are placed at the marshalled size, not the managed one, so entry i sits at
		// entryPointer + entrySize * i; in a 64-bit process a SecBuffer marshals to 16 bytes, so
		// entry 2 starts 32 bytes in.
		int entrySize = Marshal.SizeOf(typeof(SspiNative.SecBuffer));
		IntPtr entryPointer = Marshal.AllocHGlobal(entrySize * m_Buffers.Count + 1);

		// descriptor
		SspiNative.SecBufferDescriptor descriptor = default(SspiNative.SecBufferDescriptor);
		// Count and Buffers together let the native side find every entry of the array allocated
		// above.
		descriptor.Count = (uint)m_Buffers.Count; // number of buffers
		descriptor.Buffers = entryPointer; // pointer to array of SecBuffer
		descriptor.Version = SspiNative.DescriptorVersion;

		for (int i = 0; i < m_Buffers.Count; i++) {
			// fDeleteOld is false because the target memory comes straight from AllocHGlobal and
			// holds no earlier structure to release.
			Marshal.StructureToPtr(m_Buffers[i], new IntPtr(entryPointer.ToInt64() + entrySize * i), false);
		}

		// The descriptor itself goes to unmanaged memory so native code gets a pointer to it; the
		// caller owns this block and the entry array until FreeDescriptorPointer runs.
		IntPtr descriptorPointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SspiNative.SecBufferDescriptor)));
		Marshal.StructureToPtr(descriptor, descriptorPointer, false);
		return descriptorPointer;
	}

	public SspiNative.SecBufferDescriptor ToDescriptor(uint version)
	{
		int entrySize = Marshal.SizeOf(typeof(SspiNative.SecBuffer));
		IntPtr entryPointer = Marshal.AllocHGlobal(entrySize * m_Buffers.Count + 1);

		// descriptor
		SspiNative.SecBufferDescriptor descriptor = new SspiNative.SecBufferDescriptor();
		descriptor.Count = (uint)m_Buffers.Count; // number of buffers
		descriptor.Buffers = entryPointer; // pointer to array of SecBuffer
		// Here Version comes from the argument.
		descriptor.Version = version;

		for (int i = 0; i < m_Buffers.Count; i++) {
			Marshal.StructureToPtr(m_Buffers[i], new IntPtr(entryPointer.ToInt64() + entrySize * i), false);
		}
		// Returned by value, so only the entry array lives in unmanaged memory and FreeDescriptor
		// is the matching release.
		return descriptor;
	}

	public static void FreeDescriptor(ref SspiNative.SecBufferDescriptor descriptor)
	{
		// Zeroing Buffers and Count after the free makes a repeated call on the same struct a
		// no-op.
		if (descriptor.Buffers != IntPtr.Zero)
		{
			Marshal.FreeHGlobal(descriptor.Buffers);
			descriptor.Buffers = IntPtr.Zero;
		}
		descriptor.Count = 0;
	}

	public static void FreeDescriptorPointer(ref IntPtr descriptorPointer)
	{
		if (descriptorPointer == IntPtr.Zero)
			return;
		// The descriptor is read back to find its entry array, so the array is freed before the
		// block holding the pointer to it.
		SspiNative.SecBufferDescriptor descriptor = (SspiNative.SecBufferDescriptor)Marshal.PtrToStructure(descriptorPointer, typeof(SspiNative.SecBufferDescriptor));
		if (descriptor.Buffers != IntPtr.Zero)
		{
			Marshal.FreeHGlobal(descriptor.Buffers);
			descriptor.Buffers = IntPtr.Zero;
		}
		Marshal.FreeHGlobal(descriptorPointer);
		// Clearing the caller's variable through ref makes a second call return at the zero check.
		descriptorPointer = IntPtr.Zero;
	}

	public static SspiNative.SecBuffer[] ReadBuffers(IntPtr descriptorPointer)
	{
		List<SspiNative.SecBuffer> sbuffers = new List<SspiNative.SecBuffer>();

		// size of one entry
		int entrySize = Marshal.SizeOf(typeof(SspiNative.SecBuffer));

		// descriptor holding the number of buffers
		SspiNative.SecBufferDescriptor descriptor = (SspiNative.SecBufferDescriptor)Marshal.PtrToStructure(descriptorPointer, typeof(SspiNative.SecBufferDescriptor));

		// Count is read from the descriptor as native code left it, and each entry is copied into
		// a managed struct whose Buffer still points into unmanaged memory.
		for (int i = 0; i < descriptor.Count; ++i) {
			SspiNative.SecBuffer entry = (SspiNative.SecBuffer)Marshal.PtrToStructure(new IntPtr(descriptor.Buffers.ToInt64() + entrySize * i), typeof(SspiNative.SecBuffer));
			sbuffers.Add(entry);
		}
		return sbuffers.ToArray();
	}

	private List<SspiNative.SecBuffer> m_Buffers = new List<SspiNative.SecBuffer>();
}
