/// <summary>
/// Opaque 448-byte sequential value type whose layout stands for a native C++ class instance.
/// </summary>
[System.Runtime.InteropServices.StructLayoutAttribute(System.Runtime.InteropServices.LayoutKind.Sequential, Size=448)]
[System.Runtime.CompilerServices.UnsafeValueTypeAttribute]
[System.Runtime.CompilerServices.NativeCppClassAttribute]
internal struct TIPCManager
{
	private long data;
}
