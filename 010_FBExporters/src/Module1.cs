/*
 * Thin unsafe helpers over structures laid out in native memory. Most methods do one of four
 * things: return a pointer unchanged, reinterpret it as another pointer type at the same address,
 * read or write the first pointer-sized field of a structure, or forward their arguments to
 * short-named routines. A few hold real logic: element addressing with fixed strides,
 * self-assignment-guarded copies, resets that zero a leading field, and a greatest-common-divisor
 * routine. Nothing here keeps state; every method works only on the memory its caller passes in.
 * None of them tests a pointer for null, so a null argument is either returned as is or
 * dereferenced.
 */
using System;
using System.Runtime.InteropServices;

internal unsafe partial class Module1
{
    /// <summary>
    /// Reinterprets the slot pointer as a ThHolder pointer without reading memory; CastUfToTh2
    /// below does the same for its slot type. Both views alias one address, so they must agree on
    /// the layout at offset zero.
    /// </summary>
    internal static std.ThHolder* CastUdToTh2(std.StdSlot58* self)
    {
        return (std.ThHolder*)self;
    }

    internal static std.ThHolder* CastUfToTh2(std.StdSlot57* self)
    {
        return (std.ThHolder*)self;
    }

    /// <summary>
    /// Returns its argument unchanged, null included; every Pass* helper in this class has this
    /// shape.
    /// </summary>
    internal static std.QsHolder* PassQs(std.QsHolder* _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// Hands the object and both long pointers to inj and returns its answer. MarshalAs U1 keeps
    /// the returned bool one byte wide for native callers instead of the four-byte default.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsQsEqual(std.QsHolder* _Obj, long* first, long* second)
    {
        return inj(_Obj, first, second);
    }

    internal static std.QxHolder* PassQx(std.QxHolder* _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// Same forwarding shape as IsQsEqual, but ink receives four long pointers and an int flags
    /// pointer in this exact order; swapping arguments changes what ink is given.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsQxEqual(std.QxHolder* _Obj, long* first, long* second, long* third, long* fourth, int* flags)
    {
        return ink(_Obj, first, second, third, fourth, flags);
    }

    internal static std.RfHolder* PassRf(std.RfHolder* _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// Passes the double and bool locations straight to inl; this method neither reads nor writes
    /// them itself.
    /// </summary>
    internal static void ReadRf(std.RfHolder* _Obj, double* value, bool* flag)
    {
        inl(_Obj, value, flag);
    }

    internal static std.RjHolder* PassRj(std.RjHolder* _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// Forwards to inm with the long location untouched.
    /// </summary>
    internal static void ReadRj(std.RjHolder* _Obj, long* value)
    {
        inm(_Obj, value);
    }

    internal static std.RoHolder* PassRo(std.RoHolder* _Arg)
    {
        return _Arg;
    }

    internal static std.RsHolder* PassRs(std.RsHolder* _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// The double indirection lets ino reach the caller's packet-pointer variable itself, not only
    /// the packet it points at.
    /// </summary>
    internal static void ReadRsPackets(std.RsHolder* _Obj, FBVideoProcessing.TVideoPacketUnmanaged** packet)
    {
        ino(_Obj, packet);
    }

    /// <summary>
    /// Returns true for any input, null included; neither the holder nor the DlHolder value is
    /// examined. AcceptQx, AcceptRf, AcceptRj, AcceptRo and AcceptRs below behave the same way.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool AcceptQs(std.QsHolder* holder, std.DlHolder unused)
    {
        return true;
    }

    internal static std.ThHolder* PassTh(std.ThHolder* _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// Returns self with no byte of it written and source never read, so self keeps its prior
    /// contents. The Assign* methods with this empty body (Ue, Uc, Ua, Ty, Tw, Un, Qw, Rb, Uu, Rc,
    /// Rd, Uv, Re, Vb, Vc, Th) work the same way.
    /// </summary>
    internal static std.UgHolder* AssignUg(std.UgHolder* self, std.ThHolder* source)
    {
        return self;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool AcceptQx(std.QxHolder* holder, std.DlHolder unused)
    {
        return true;
    }

    internal static std.UeHolder* AssignUe(std.UeHolder* self, std.ThHolder* source)
    {
        return self;
    }

    /// <summary>
    /// Views the TtHolder as a UeHolder, which only works if that layout starts at the same
    /// address, and hands it with position, value and source to inq.
    /// </summary>
    internal static void InsertQx(std.TtHolder* self, std.TnHolder* _Ptr, std.QxHolder* value, std.ThHolder* source)
    {
        inq((std.UeHolder*)self, _Ptr, value, source);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool AcceptRf(std.RfHolder* holder, std.DlHolder unused)
    {
        return true;
    }

    internal static std.UcHolder* AssignUc(std.UcHolder* self, std.ThHolder* source)
    {
        return self;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool AcceptRj(std.RjHolder* holder, std.DlHolder unused)
    {
        return true;
    }

    internal static std.UaHolder* AssignUa(std.UaHolder* self, std.ThHolder* source)
    {
        return self;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool AcceptRo(std.RoHolder* holder, std.DlHolder unused)
    {
        return true;
    }

    internal static std.TyHolder* AssignTy(std.TyHolder* self, std.ThHolder* source)
    {
        return self;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool AcceptRs(std.RsHolder* holder, std.DlHolder unused)
    {
        return true;
    }

    internal static std.TwHolder* AssignTw(std.TwHolder* self, std.ThHolder* source)
    {
        return self;
    }

    internal static std.un* AssignUn(std.un* self, std.TbHolder* _Arg)
    {
        return self;
    }

    /// <summary>
    /// The tag argument is not read; only self comes back.
    /// </summary>
    internal static std.qw* AssignQw(std.qw* self, std._Exact_args_t tag, std.TcHolder* _This_arg)
    {
        return self;
    }

    internal static std.rb* AssignRb(std.rb* self, std._Exact_args_t tag, std.TcHolder* _This_arg, std.TdHolder* second, std.TeHolder* third, std.TfHolder* fourth)
    {
        return self;
    }

    internal static std.ThHolder* PassThAgain(std.ThHolder* _Arg)
    {
        return _Arg;
    }

    internal static std.ThHolder* PassThThird(std.ThHolder* _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// Goes through imk, whereas InsertUeAlt calls inq, so the two are not interchangeable even
    /// though their signatures match.
    /// </summary>
    internal static void InsertUe(std.UeHolder* _Al, std.TnHolder* _Ptr, std.QxHolder* value, std.ThHolder* source)
    {
        imk(_Al, _Ptr, value, source);
    }

    /// <summary>
    /// Same body as IsQsEqual: inj decides the result.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsQsEqualAlt(std.QsHolder* _Obj, long* first, long* second)
    {
        return inj(_Obj, first, second);
    }

    /// <summary>
    /// Same body as IsQxEqual.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsQxEqualAlt(std.QxHolder* _Obj, long* first, long* second, long* third, long* fourth, int* flags)
    {
        return ink(_Obj, first, second, third, fourth, flags);
    }

    internal static void ReadRfAlt(std.RfHolder* _Obj, double* value, bool* flag)
    {
        inl(_Obj, value, flag);
    }

    internal static void ReadRjAlt(std.RjHolder* _Obj, long* value)
    {
        inm(_Obj, value);
    }

    internal static void ReadRsPacketsAlt(std.RsHolder* _Obj, FBVideoProcessing.TVideoPacketUnmanaged** packet)
    {
        ino(_Obj, packet);
    }

    /// <summary>
    /// Same call as InsertQx makes, but self is already typed as a UeHolder, so no cast is needed.
    /// </summary>
    internal static void InsertUeAlt(std.UeHolder* _Al, std.TnHolder* _Ptr, std.QxHolder* value, std.ThHolder* source)
    {
        inq(_Al, _Ptr, value, source);
    }

    internal static std.uu* AssignUu(std.uu* self, std.TcHolder* _Arg)
    {
        return self;
    }

    internal static std.rc* AssignRc(std.rc* self, std._Exact_args_t tag, std.TdHolder* _This_arg, std.TeHolder* second, std.TfHolder* third)
    {
        return self;
    }

    internal static std.RsHolder* PassRsAlt(std.RsHolder* _Arg)
    {
        return _Arg;
    }

    internal static std.RoHolder* PassRoAlt(std.RoHolder* _Arg)
    {
        return _Arg;
    }

    internal static std.RjHolder* PassRjAlt(std.RjHolder* _Arg)
    {
        return _Arg;
    }

    internal static std.RfHolder* PassRfAlt(std.RfHolder* _Arg)
    {
        return _Arg;
    }

    internal static std.QxHolder* PassQxAlt(std.QxHolder* _Arg)
    {
        return _Arg;
    }

    internal static std.QsHolder* PassQsAlt(std.QsHolder* _Arg)
    {
        return _Arg;
    }

    internal static std.rd* AssignRd(std.rd* self, std._Exact_args_t tag, std.TeHolder* _This_arg, std.TfHolder* second)
    {
        return self;
    }

    internal static std.uv* AssignUv(std.uv* self, std.TdHolder* _Arg)
    {
        return self;
    }

    /// <summary>
    /// Each Cast*To* helper here reinterprets the pointer at the same address; no data is converted
    /// or copied.
    /// </summary>
    internal static c.qq* CastRtToQq(std.StdSlot79* self)
    {
        return (c.qq*)self;
    }

    internal static c.qp* CastRpToQp(std.StdSlot77* self)
    {
        return (c.qp*)self;
    }

    internal static c.qo* CastRkToQo(std.StdSlot78* self)
    {
        return (c.qo*)self;
    }

    internal static c.qn* CastRgToQn(std.StdSlot76* self)
    {
        return (c.qn*)self;
    }

    internal static c.qm* CastQyToQm(std.StdSlot03* self)
    {
        return (c.qm*)self;
    }

    internal static c.ql* CastQtToQl(std.StdSlot02* self)
    {
        return (c.ql*)self;
    }

    /// <summary>
    /// Calls isx with self and the five pointers in this order, then returns self so the call can
    /// sit inside an expression.
    /// </summary>
    internal static std.ux* FillUx(std.ux* self, long* first, long* second, long* third, long* fourth, int* flags)
    {
        isx(self, first, second, third, fourth, flags);
        return self;
    }

    /// <summary>
    /// Stores the address itself, not the long it points at, in the first eight bytes of self. The
    /// long must outlive every later read through self, because only its address is kept.
    /// </summary>
    internal static std.uz* AssignUzValue(std.uz* self, long* value)
    {
        *(long**)self = value;
        return self;
    }

    internal static std.AllocatorRefMd* PassMd(std.AllocatorRefMd* self)
    {
        return self;
    }

    /// <summary>
    /// Stores the packet pointer-to-pointer in self's first field; as with AssignUzValue, only the
    /// address is kept.
    /// </summary>
    internal static std.va* AssignVaPacket(std.va* self, FBVideoProcessing.TVideoPacketUnmanaged** packet)
    {
        *(FBVideoProcessing.TVideoPacketUnmanaged***)self = packet;
        return self;
    }

    internal static std.re* AssignRe(std.re* self, std._Exact_args_t tag, std.TfHolder* _This_arg)
    {
        return self;
    }

    internal static std.vb* AssignVb(std.vb* self, std.TeHolder* _Arg)
    {
        return self;
    }

    internal static std.ThHolder* AssignTh(std.ThHolder* self, std.ThHolder* other)
    {
        return self;
    }

    internal static std.uw* PassUw(std.uw* _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// Returns _Tid as supplied and never consults _Ut. The other *ProxyFrom* helpers likewise
    /// return their first argument.
    /// </summary>
    internal static TProgressorCallbackProxy** ProgressorProxyFromUw(TProgressorCallbackProxy** _Tid, std.uw* _Ut)
    {
        return _Tid;
    }

    internal static std.TcHolder* CastQuToTc(std.qu* _Tuple)
    {
        return (std.TcHolder*)_Tuple;
    }

    /// <summary>
    /// Reads self's leading pointer-sized field from _Ut and returns it as a long pointer; _Tid is
    /// never read.
    /// </summary>
    internal static long* ReadUwValue(std.TcHolder* _Tid, std.uw* _Ut)
    {
        return *(long**)_Ut;
    }

    internal static std.ux* PassUx(std.ux* _Arg)
    {
        return _Arg;
    }

    internal static TThumbnailProgressorEventProxy** ThumbnailProxyFromUx(TThumbnailProgressorEventProxy** _Tid, std.ux* _Ut)
    {
        return _Tid;
    }

    internal static std.TfHolder* CastQzToTf(std.qz* _Tuple)
    {
        return (std.TfHolder*)_Tuple;
    }

    /// <summary>
    /// Same read as ReadUwValue, but the field is taken as an int pointer.
    /// </summary>
    internal static int* ReadUxValue(std.TfHolder* _Tid, std.ux* _Ut)
    {
        return *(int**)_Ut;
    }

    internal static std.LongRecord16A* PassUy(std.LongRecord16A* _Arg)
    {
        return _Arg;
    }

    internal static TAudioPlayerProgressorEventProxy** AudioProxyFromUy(TAudioPlayerProgressorEventProxy** _Tid, std.LongRecord16A* _Ut)
    {
        return _Tid;
    }

    internal static std.TcHolder* CastRhToTc(std.rh* _Tuple)
    {
        return (std.TcHolder*)_Tuple;
    }

    /// <summary>
    /// Same read, taking the leading field as a bool pointer.
    /// </summary>
    internal static bool* ReadUyValue(std.TcHolder* _Tid, std.LongRecord16A* _Ut)
    {
        return *(bool**)_Ut;
    }

    internal static std.uz* PassUz(std.uz* _Arg)
    {
        return _Arg;
    }

    internal static TFrameDisplayedEventCallbackProxy** FrameProxyFromUz(TFrameDisplayedEventCallbackProxy** _Tid, std.uz* _Ut)
    {
        return _Tid;
    }

    internal static std.TbHolder* CastRlToTb(std.rl* _Tuple)
    {
        return (std.TbHolder*)_Tuple;
    }

    internal static long* ReadUzValue(std.TbHolder* _Tid, std.uz* _Ut)
    {
        return *(long**)_Ut;
    }

    /// <summary>
    /// Reinterprets the tuple address as the proxy double pointer; the proxy pointer must therefore
    /// be the tuple's first field.
    /// </summary>
    internal static TEndOfPlayEventCallbackProxy** CastRqToEndOfPlayProxy(std.RqHolder* _Tuple)
    {
        return (TEndOfPlayEventCallbackProxy**)_Tuple;
    }

    internal static std.AllocatorRefMd* PassMdAlt(std.AllocatorRefMd* _Arg)
    {
        return _Arg;
    }

    internal static TEndOfPlayEventCallbackProxy** EndOfPlayProxyFromMd(TEndOfPlayEventCallbackProxy** _Tid, std.AllocatorRefMd* _Ut)
    {
        return _Tid;
    }

    internal static std.va* PassVa(std.va* _Arg)
    {
        return _Arg;
    }

    internal static TNewFrameReadyCallbackProxy** NewFrameProxyFromVa(TNewFrameReadyCallbackProxy** _Tid, std.va* _Ut)
    {
        return _Tid;
    }

    internal static std.TbHolder* CastRuToTb(std.ru* _Tuple)
    {
        return (std.TbHolder*)_Tuple;
    }

    /// <summary>
    /// Dereferences _Ut once to get the stored packet pointer-to-pointer; _Tid is ignored.
    /// </summary>
    internal static FBVideoProcessing.TVideoPacketUnmanaged** ReadVaPacket(std.TbHolder* _Tid, std.va* _Ut)
    {
        return *(FBVideoProcessing.TVideoPacketUnmanaged***)_Ut;
    }

    /// <summary>
    /// Identical store to AssignUzValue: the long's address goes into the first field.
    /// </summary>
    internal static std.uz* AssignUzFromLong(std.uz* self, long* _This_arg)
    {
        *(long**)self = _This_arg;
        return self;
    }

    internal static std.va* AssignVaFromPacket(std.va* self, FBVideoProcessing.TVideoPacketUnmanaged** _This_arg)
    {
        *(FBVideoProcessing.TVideoPacketUnmanaged***)self = _This_arg;
        return self;
    }

    internal static std.vc* AssignVc(std.vc* self, std.TfHolder* _Arg)
    {
        return self;
    }

    /// <summary>
    /// Views self as an RsHolder and hands it with source to ojr, then returns self; tag and _Val1
    /// are not read. The five constructors after it follow the same pattern, each calling its own
    /// routine (ojs, ojt, oju, ojv, ojw) with the matching holder type.
    /// </summary>
    internal static std.StdSlot63* ConstructTvFromRs(std.StdSlot63* self, std._One_then_variadic_args_t tag, std.ThHolder* _Val1, std.RsHolder* source)
    {
        ojr((std.RsHolder*)self, source);
        return self;
    }

    internal static std.StdSlot61* ConstructTxFromRo(std.StdSlot61* self, std._One_then_variadic_args_t tag, std.ThHolder* _Val1, std.RoHolder* source)
    {
        ojs((std.RoHolder*)self, source);
        return self;
    }

    internal static std.StdSlot62* ConstructTzFromRj(std.StdSlot62* self, std._One_then_variadic_args_t tag, std.ThHolder* _Val1, std.RjHolder* source)
    {
        ojt((std.RjHolder*)self, source);
        return self;
    }

    internal static std.StdSlot60* ConstructUbFromRf(std.StdSlot60* self, std._One_then_variadic_args_t tag, std.ThHolder* _Val1, std.RfHolder* source)
    {
        oju((std.RfHolder*)self, source);
        return self;
    }

    internal static std.StdSlot58* ConstructUdFromQx(std.StdSlot58* self, std._One_then_variadic_args_t tag, std.ThHolder* _Val1, std.QxHolder* source)
    {
        ojv((std.QxHolder*)self, source);
        return self;
    }

    internal static std.StdSlot57* ConstructUfFromQs(std.StdSlot57* self, std._One_then_variadic_args_t tag, std.ThHolder* _Val1, std.QsHolder* source)
    {
        ojw((std.QsHolder*)self, source);
        return self;
    }

    internal static TProgressorCallbackProxy** ProgressorProxyFromUwAlt(TProgressorCallbackProxy** _Tid, std.uw* unused)
    {
        return _Tid;
    }

    /// <summary>
    /// Reads the same field as ReadUwValue; the first parameter is ignored.
    /// </summary>
    internal static long* ReadUwValueAlt(std.TcHolder* unused, std.uw* _Ut)
    {
        return *(long**)_Ut;
    }

    internal static c.ql* PassQl(c.ql* _Arg)
    {
        return _Arg;
    }

    internal static TProgressorCallbackProxy** PassProgressorProxy(TProgressorCallbackProxy** _Arg)
    {
        return _Arg;
    }

    internal static TThumbnailProgressorEventProxy** ThumbnailProxyFromUxAlt(TThumbnailProgressorEventProxy** _Tid, std.ux* unused)
    {
        return _Tid;
    }

    internal static int* ReadUxValueAlt(std.TfHolder* unused, std.ux* _Ut)
    {
        return *(int**)_Ut;
    }

    internal static c.qm* PassQm(c.qm* _Arg)
    {
        return _Arg;
    }

    internal static TThumbnailProgressorEventProxy** PassThumbnailProxy(TThumbnailProgressorEventProxy** _Arg)
    {
        return _Arg;
    }

    internal static TAudioPlayerProgressorEventProxy** AudioProxyFromUyAlt(TAudioPlayerProgressorEventProxy** _Tid, std.LongRecord16A* unused)
    {
        return _Tid;
    }

    internal static bool* ReadUyValueAlt(std.TcHolder* unused, std.LongRecord16A* _Ut)
    {
        return *(bool**)_Ut;
    }

    internal static c.qn* PassQn(c.qn* _Arg)
    {
        return _Arg;
    }

    internal static TAudioPlayerProgressorEventProxy** PassAudioProxy(TAudioPlayerProgressorEventProxy** _Arg)
    {
        return _Arg;
    }

    internal static TFrameDisplayedEventCallbackProxy** FrameProxyFromUzAlt(TFrameDisplayedEventCallbackProxy** _Tid, std.uz* unused)
    {
        return _Tid;
    }

    internal static long* ReadUzValueAlt(std.TbHolder* unused, std.uz* _Ut)
    {
        return *(long**)_Ut;
    }

    internal static c.qo* PassQo(c.qo* _Arg)
    {
        return _Arg;
    }

    internal static TFrameDisplayedEventCallbackProxy** PassFrameProxy(TFrameDisplayedEventCallbackProxy** _Arg)
    {
        return _Arg;
    }

    internal static TEndOfPlayEventCallbackProxy** EndOfPlayProxyFromMdAlt(TEndOfPlayEventCallbackProxy** _Tid, std.AllocatorRefMd* unused)
    {
        return _Tid;
    }

    internal static c.qp* PassQp(c.qp* _Arg)
    {
        return _Arg;
    }

    internal static TEndOfPlayEventCallbackProxy** PassEndOfPlayProxy(TEndOfPlayEventCallbackProxy** _Arg)
    {
        return _Arg;
    }

    internal static TNewFrameReadyCallbackProxy** NewFrameProxyFromVaAlt(TNewFrameReadyCallbackProxy** _Tid, std.va* unused)
    {
        return _Tid;
    }

    internal static FBVideoProcessing.TVideoPacketUnmanaged** ReadVaPacketAlt(std.TbHolder* unused, std.va* _Ut)
    {
        return *(FBVideoProcessing.TVideoPacketUnmanaged***)_Ut;
    }

    internal static c.qq* PassQq(c.qq* _Arg)
    {
        return _Arg;
    }

    internal static TNewFrameReadyCallbackProxy** PassNewFrameProxy(TNewFrameReadyCallbackProxy** _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// Same store as AssignUzFromLong; the tag only distinguishes the signature.
    /// </summary>
    internal static std.uz* AssignUzFromLongAlt(std.uz* self, std._Exact_args_t tag, long* _This_arg)
    {
        *(long**)self = _This_arg;
        return self;
    }

    /// <summary>
    /// Each Assign*From* store below writes the given address into the first pointer-sized field of
    /// self and returns self.
    /// </summary>
    internal static std.vo* AssignVoFromLong(std.vo* self, long* _Arg)
    {
        *(long**)self = _Arg;
        return self;
    }

    internal static std.LongRecord8A* AssignVqFromBool(std.LongRecord8A* self, std._Exact_args_t tag, bool* _This_arg)
    {
        *(bool**)self = _This_arg;
        return self;
    }

    internal static std.vr* AssignVrFromDouble(std.vr* self, double* _Arg)
    {
        *(double**)self = _Arg;
        return self;
    }

    internal static std.vs* AssignVsFromPacket(std.vs* self, FBVideoProcessing.TVideoPacketUnmanaged** _Arg)
    {
        *(FBVideoProcessing.TVideoPacketUnmanaged***)self = _Arg;
        return self;
    }

    /// <summary>
    /// The Read*Tuple helpers dereference the leading field directly, with no companion argument.
    /// </summary>
    internal static long* ReadUwTuple(std.uw* _Tuple)
    {
        return *(long**)_Tuple;
    }

    internal static int* ReadUxTuple(std.ux* _Tuple)
    {
        return *(int**)_Tuple;
    }

    internal static bool* ReadUyTuple(std.LongRecord16A* _Tuple)
    {
        return *(bool**)_Tuple;
    }

    internal static long* ReadUzTuple(std.uz* _Tuple)
    {
        return *(long**)_Tuple;
    }

    internal static FBVideoProcessing.TVideoPacketUnmanaged** ReadVaTuple(std.va* _Tuple)
    {
        return *(FBVideoProcessing.TVideoPacketUnmanaged***)_Tuple;
    }

    internal static std.vu* AssignVuFromBool(std.vu* self, bool* _Arg)
    {
        *(bool**)self = _Arg;
        return self;
    }

    /// <summary>
    /// Identity helpers for raw element pointers; they return the address unchanged.
    /// </summary>
    internal static long* PassLong(long* _Arg)
    {
        return _Arg;
    }

    internal static int* PassInt(int* _Arg)
    {
        return _Arg;
    }

    internal static double* PassDouble(double* _Arg)
    {
        return _Arg;
    }

    internal static bool* PassBool(bool* _Arg)
    {
        return _Arg;
    }

    internal static FBVideoProcessing.TVideoPacketUnmanaged** PassPacketPointer(FBVideoProcessing.TVideoPacketUnmanaged** _Arg)
    {
        return _Arg;
    }

    internal static std.LongRecord8B* AssignVwFromInt(std.LongRecord8B* self, std._Exact_args_t tag, int* _This_arg)
    {
        *(int**)self = _This_arg;
        return self;
    }

    internal static std.vx* AssignVxFromInt(std.vx* self, int* _Arg)
    {
        *(int**)self = _Arg;
        return self;
    }

    /// <summary>
    /// Empty: neither pointer is touched, so nothing is released here.
    /// </summary>
    internal static void @delete(void* pointer, void* place)
    {
    }

    /// <summary>
    /// Zeroes only the first eight bytes; any bytes after them keep their previous contents.
    /// Whatever pointer or integer was stored there afterwards reads back as 0.
    /// </summary>
    internal static json.JSON.BackingData* ResetBackingData(json.JSON.BackingData* self)
    {
        *(long*)self = 0L;
        return self;
    }

    /// <summary>
    /// Empty body; DisposeYa below is empty as well.
    /// </summary>
    internal static void DisposeXx(std.xx* self)
    {
    }

    internal static void DisposeYa(std.StdSlot82* self)
    {
    }

    /// <summary>
    /// Returns the greatest common divisor of the absolute values of the two arguments, and never
    /// returns zero.
    /// </summary>
    internal static long GreatestCommonDivisor(long first, long second)
    {
        // Math.Abs throws OverflowException for long.MinValue, because +2^63 does not fit in a
        // long.
        first = Math.Abs(first);
        second = Math.Abs(second);
        // The Euclid loop runs only when second is nonzero, so first % 0 is never evaluated. For
        // (7, 0) the loop is skipped and the result is 7.
        if (second != 0L)
        {
            long remainder;
            // Example with (-12, 18), which becomes (12, 18). 12%18=12 gives (18, 12); 18%12=6
            // gives (12, 6); 12%6=0 gives (6, 0). The loop stops and returns 6.
            do
            {
                remainder = first % second;
                first = second;
                second = remainder;
            } while (remainder != 0L);
        }
        long result;
        // Only (0, 0) leaves first at zero here; it yields 1, so the result is always at least 1.
        if (first != 0L)
        {
            result = first;
        }
        else
        {
            result = 1L;
        }
        return result;
    }

    /// <summary>
    /// Reads the base pointer from self's first field and adds _Pos times 112 bytes; _Pos 3 lands
    /// 336 bytes past the base. _Pos is not compared with any size, so the caller must keep it
    /// below the element count.
    /// </summary>
    internal static FBAudioDevices.TFBAudioDeviceDescription* GetAudioDeviceAt(std.LongRecord24B* self, ulong _Pos)
    {
        return (FBAudioDevices.TFBAudioDeviceDescription*)(*(byte**)self + _Pos * 112ul);
    }

    /// <summary>
    /// Forwards to izn with self unchanged.
    /// </summary>
    internal static void ClearAudioDevices(std.LongRecord24B* self)
    {
        izn(self);
    }

    /// <summary>
    /// Same addressing with a 32-byte stride: _Pos 2 lands 64 bytes past the base.
    /// </summary>
    internal static std.SizeLimitEb* GetEntryAt(std.ng* self, ulong _Pos)
    {
        return (std.SizeLimitEb*)(*(byte**)self + _Pos * 32ul);
    }

    internal static void ClearEntries(std.ng* self)
    {
        izo(self);
    }

    /// <summary>
    /// 64-byte stride: _Pos 5 lands 320 bytes past the base.
    /// </summary>
    internal static TFBAudioDeviceDesc* GetAudioDeviceDescAt(std.LongRecord24D* self, ulong _Pos)
    {
        return (TFBAudioDeviceDesc*)(*(byte**)self + _Pos * 64ul);
    }

    internal static void ClearAudioDeviceDescs(std.LongRecord24D* self)
    {
        izp(self);
    }

    internal static byte* GetNiBytes(std.ni* self)
    {
        return *(byte**)self;
    }

    internal static void ClearNi(std.ni* self)
    {
        izx(self);
    }

    /// <summary>
    /// Views the xx object as a StdSlot82 and returns what jaa yields for it.
    /// </summary>
    internal static json.JSON* GetJsonFromXx(std.xx* self)
    {
        return jaa((std.StdSlot82*)self);
    }

    /// <summary>
    /// Passes self, viewed as a yu, to jcy and returns self, so the cast requires xa to begin with
    /// a yu layout.
    /// </summary>
    internal static std.xa* ResetXa(std.xa* self)
    {
        jcy((std.yu*)self);
        return self;
    }

    /// <summary>
    /// Reads the stored pointer and adds 32 bytes, so the result points 32 bytes into the block it
    /// refers to. A null stored pointer gives address 32.
    /// </summary>
    internal static std.yl* GetXaEnd(std.xa* self)
    {
        return (std.yl*)(*(byte**)self + 32);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool AreXqEqual(std.xq* self, std.xq* _Right)
    {
        return *(long*)self != *(long*)_Right;
    }

    /// <summary>
    /// Copies only the first eight bytes of self into target and returns target.
    /// </summary>
    internal static std.xa* CopyYmToXa(std.ym* self, std.xa* target)
    {
        *(long*)target = *(long*)self;
        return target;
    }

    /// <summary>
    /// The self check skips both calls when the two are the same object. Otherwise iao would first
    /// run on the very object izq then reads from. Order matters: iao acts on self before izq
    /// copies from _Right.
    /// </summary>
    internal static std.MoHolder* AssignMo(std.MoHolder* self, std.MoHolder* _Right)
    {
        if (self != _Right)
        {
            iao((std.SlHolder*)self);
            izq((std.SlHolder*)self, (std.SlHolder*)_Right);
        }
        return self;
    }

    /// <summary>
    /// Passes a count of 1 with the character to izf and returns izf's result directly.
    /// </summary>
    internal static std.SizeLimitDq* AppendChar(std.SizeLimitDq* self, sbyte _Ch)
    {
        return izf(self, 1ul, _Ch);
    }

    /// <summary>
    /// Same guarded two-step pattern as AssignMo: hsm(self, true, 0) runs on self before jbh copies
    /// from _Right, and both are skipped on self-assignment.
    /// </summary>
    internal static std.SizeLimitDq* AssignDq(std.SizeLimitDq* self, std.SizeLimitDq* _Right)
    {
        if (self != _Right)
        {
            hsm(self, true, 0ul);
            jbh(self, _Right);
        }
        return self;
    }

    /// <summary>
    /// The np value's first field is taken as the element pointer; the Alt variant is identical.
    /// </summary>
    internal static std.SizeLimitEb** GetNpNodes(std.np* self)
    {
        return (std.SizeLimitEb**)self;
    }

    internal static std.SizeLimitEb** GetNpNodesAlt(std.np* self)
    {
        return (std.SizeLimitEb**)self;
    }

    internal static FBAudioDevices.TFBAudioDeviceDescription** GetYoDevices(std.yo* self)
    {
        return (FBAudioDevices.TFBAudioDeviceDescription**)self;
    }

    internal static FBAudioDevices.TFBAudioDeviceDescription** GetYoDevicesAlt(std.yo* self)
    {
        return (FBAudioDevices.TFBAudioDeviceDescription**)self;
    }

    internal static TFBAudioDeviceDesc** GetYpDescs(std.yp* self)
    {
        return (TFBAudioDeviceDesc**)self;
    }

    internal static TFBAudioDeviceDesc** GetYpDescsAlt(std.yp* self)
    {
        return (TFBAudioDeviceDesc**)self;
    }

    internal static byte** GetNlBytes(std.nl* self)
    {
        return (byte**)self;
    }

    internal static byte** GetNlBytesAlt(std.nl* self)
    {
        return (byte**)self;
    }

    internal static std.nz* CastNlToNz(std.nl* self)
    {
        return (std.nz*)self;
    }

    internal static std.ns* CastNlToNs(std.nl* self)
    {
        return (std.ns*)self;
    }

    internal static std.StdSlot83* CastYsToYt(std.StdSlot81* self)
    {
        return (std.StdSlot83*)self;
    }

    /// <summary>
    /// Returns the node pointer stored in the first field.
    /// </summary>
    internal static std.yv* ReadYuNode(std.yu* self)
    {
        return *(std.yv**)self;
    }

    internal static std.yl* GetXaEndAlt(std.xa* self)
    {
        return (std.yl*)(*(byte**)self + 32);
    }

    /// <summary>
    /// Stores _Pnode in the first field; _Plist is not recorded anywhere.
    /// </summary>
    internal static std.xa* InitXaNode(std.xa* self, std.yv* _Pnode, std.yw* _Plist)
    {
        *(std.yv**)self = _Pnode;
        return self;
    }

    /// <summary>
    /// Compares only the leading eight bytes, so two values holding the same node pointer are equal
    /// whatever else they contain.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsXqEqual(std.xq* self, std.xq* _Right)
    {
        return *(long*)self == *(long*)_Right;
    }

    /// <summary>
    /// Same jcy call as ResetXa, applied to an xq.
    /// </summary>
    internal static std.xq* ResetXq(std.xq* self)
    {
        jcy((std.yu*)self);
        return self;
    }

    internal static std.yl* GetXqEnd(std.xq* self)
    {
        return (std.yl*)(*(byte**)self + 32);
    }

    internal static std.yv** GetYxNodes(std.yx* self)
    {
        return (std.yv**)self;
    }

    internal static std.yw* CastYxToYw(std.yx* self)
    {
        return (std.yw*)self;
    }

    internal static std.yy* CastYxToYy(std.yx* self)
    {
        return (std.yy*)self;
    }

    /// <summary>
    /// Passes the stored pointer with count 1 and size 80 to hwu. Unlike ResetYs, self's field is
    /// not zeroed afterwards.
    /// </summary>
    internal static void ReleaseYxNodes(std.yx* self)
    {
        hwu(*(void**)self, 1ul, 80ul);
    }

    internal static std.yv** GetYmNodes(std.ym* self)
    {
        return *(std.yv***)self;
    }

    /// <summary>
    /// Stores the node pointer that jgn returns for the key in target's first field.
    /// </summary>
    internal static std.xa* CopyYmKeyToXa(std.ym* self, std.xa* target, std.SizeLimitDq* _Keyval)
    {
        *(std.yv**)target = jgn(self, _Keyval);
        return target;
    }

    /// <summary>
    /// True only when iyx returns a negative value for (_Left, _Right); self is not read. Swapping
    /// the arguments changes the answer.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsLessDq(std.yy* self, std.SizeLimitDq* _Left, std.SizeLimitDq* _Right)
    {
        return iyx(_Left, _Right) < 0;
    }

    /// <summary>
    /// Raw difference of the two leading eight-byte fields: 0x1010 and 0x1000 give 16.
    /// </summary>
    internal static long SubtractCk(std.ck* self, std.ck* _Right)
    {
        return *(long*)self - *(long*)_Right;
    }

    internal static sbyte* GetCmPointer(std.cm* self)
    {
        return *(sbyte**)self;
    }

    /// <summary>
    /// Records only _Parg; _Pstring is not stored.
    /// </summary>
    internal static std.cm* InitCm(std.cm* self, sbyte* _Parg, std._Container_base0* _Pstring)
    {
        *(sbyte**)self = _Parg;
        return self;
    }

    internal static sbyte* PassSbytePointer(std.NarrowString* self, sbyte* _Val)
    {
        return _Val;
    }

    internal static void ReleaseGj(std.NarrowStringAllocBase* self, std.NarrowString* _Al)
    {
    }

    /// <summary>
    /// Returns the allocator argument; self is not read.
    /// </summary>
    internal static std.ByteAllocator* ReturnHr(std.SizeLimitDq* self, std.ByteAllocator* allocator)
    {
        return allocator;
    }

    internal static void ReleaseYz(std.StdSlot20* self)
    {
    }

    internal static void ReleaseYt(std.StdSlot83* self)
    {
    }

    internal static sbyte* PassSbytePointerAlt(sbyte* _Val)
    {
        return _Val;
    }

    internal static std.yl* PassYl(std.yl* _Val)
    {
        return _Val;
    }

    /// <summary>
    /// Passes pointer, count and element size 32 to hwu; the 32 matches GetEntryAt's stride for the
    /// same element type.
    /// </summary>
    internal static void FreeNnBlock(std.nn* self, std.SizeLimitEb* _Ptr, ulong _Count)
    {
        hwu((void*)_Ptr, _Count, 32ul);
    }

    internal static std.nq* CastNpToNq(std.np* self)
    {
        return (std.nq*)self;
    }

    internal static std.nq* CastNpToNqAlt(std.np* self)
    {
        return (std.nq*)self;
    }

    internal static std.nn* CastNpToNn(std.np* self)
    {
        return (std.nn*)self;
    }

    internal static void ReleaseNp(std.np* self)
    {
    }

    /// <summary>
    /// Element size 112, the same stride GetAudioDeviceAt uses.
    /// </summary>
    internal static void FreeZbBlock(std.zb* self, FBAudioDevices.TFBAudioDeviceDescription* _Ptr, ulong _Count)
    {
        hwu((void*)_Ptr, _Count, 112ul);
    }

    internal static std.zd* CastYoToZd(std.yo* self)
    {
        return (std.zd*)self;
    }

    internal static std.zd* CastYoToZdAlt(std.yo* self)
    {
        return (std.zd*)self;
    }

    internal static std.zb* CastYoToZb(std.yo* self)
    {
        return (std.zb*)self;
    }

    internal static void ReleaseYo(std.yo* self)
    {
    }

    /// <summary>
    /// Element size 64, matching GetAudioDeviceDescAt.
    /// </summary>
    internal static void FreeZeBlock(std.ze* self, TFBAudioDeviceDesc* _Ptr, ulong _Count)
    {
        hwu((void*)_Ptr, _Count, 64ul);
    }

    internal static std.zg* CastYpToZg(std.yp* self)
    {
        return (std.zg*)self;
    }

    internal static std.zg* CastYpToZgAlt(std.yp* self)
    {
        return (std.zg*)self;
    }

    internal static std.ze* CastYpToZe(std.yp* self)
    {
        return (std.ze*)self;
    }

    internal static void ReleaseYp(std.yp* self)
    {
    }

    internal static std.nz* CastNyToNz(std.StdSlot37* self)
    {
        return (std.nz*)self;
    }

    internal static std.ns* CastNyToNs(std.StdSlot37* self)
    {
        return (std.ns*)self;
    }

    /// <summary>
    /// Element size 1, so _Count is a byte count.
    /// </summary>
    internal static void FreeNsBlock(std.ns* self, byte* _Ptr, ulong _Count)
    {
        hwu((void*)_Ptr, _Count, 1ul);
    }

    internal static std.nz* CastNlToNzAlt(std.nl* self)
    {
        return (std.nz*)self;
    }

    internal static void ReleaseNl(std.nl* self)
    {
    }

    internal static void NoOpNi(std.ni* self, byte* _First, byte* _Last)
    {
    }

    internal static std.StdSlot83* CastYzToYt(std.StdSlot20* self)
    {
        return (std.StdSlot83*)self;
    }

    internal static void NoOpYa(std.StdSlot82* self, std.StdSlot82* other)
    {
    }

    /// <summary>
    /// Element size 8, the width of one JSON pointer on a 64-bit process.
    /// </summary>
    internal static void FreeZiBlock(std.zi* self, json.JSON** _Ptr, ulong _Count)
    {
        hwu((void*)_Ptr, _Count, 8ul);
    }

    /// <summary>
    /// Element size 16 per JSON value.
    /// </summary>
    internal static void FreeZjBlock(std.zj* self, json.JSON* _Ptr, ulong _Count)
    {
        hwu((void*)_Ptr, _Count, 16ul);
    }

    internal static std.StdSlot83* CastYsToYtAlt(std.StdSlot81* self)
    {
        return (std.StdSlot83*)self;
    }

    internal static std.zj* CastYsToZj(std.StdSlot81* self)
    {
        return (std.zj*)self;
    }

    /// <summary>
    /// Hands the stored pointer with count 1 and size 16 to hwu, then zeroes the field, so the old
    /// address no longer sits in self.
    /// </summary>
    internal static void ResetYs(std.StdSlot81* self)
    {
        hwu(*(void**)self, 1ul, 16ul);
        *(long*)self = 0L;
    }

    internal static std.StdSlot27* CastZnToZo(std.StdSlot74* self)
    {
        return (std.StdSlot27*)self;
    }

    internal static std.yy* CastZnToYy(std.StdSlot74* self)
    {
        return (std.yy*)self;
    }

    internal static std.yw* CastZoToYw(std.StdSlot27* self)
    {
        return (std.yw*)self;
    }

    internal static std.xq* InitXqNode(std.xq* self, std.yv* _Pnode, std.yw* _Plist)
    {
        *(std.yv**)self = _Pnode;
        return self;
    }

    internal static std.yv** GetYxNodesAlt(std.yx* self)
    {
        return (std.yv**)self;
    }

    internal static std.yw* CastYxToYwAlt(std.yx* self)
    {
        return (std.yw*)self;
    }

    /// <summary>
    /// Same size, 80, as ReleaseYxNodes, but applied to the given node rather than the stored one.
    /// </summary>
    internal static void FreeYxNode(std.yx* self, std.yv* _Pnode)
    {
        hwu((void*)_Pnode, 1ul, 80ul);
    }

    internal static std.yv** CastYvToYvPtr(std.yv* _Pnode)
    {
        return (std.yv**)_Pnode;
    }

    internal static std.SizeLimitDq* CastYlToDq(std.ym* self, std.yl* _Val)
    {
        // Reinterprets the stored value as a SizeLimitDq; self is ignored.
        return (std.SizeLimitDq*)_Val;
    }

    internal static void NoOpCk(std.ck* self, std.ck* other)
    {
    }

    internal static sbyte* GetCkPointer(std.ck* self)
    {
        return *(sbyte**)self;
    }

    /// <summary>
    /// Same store as InitCm, for the ck type.
    /// </summary>
    internal static std.ck* InitCk(std.ck* self, sbyte* _Parg, std._Container_base0* _Pstring)
    {
        *(sbyte**)self = _Parg;
        return self;
    }

    internal static void FreeZpBlock(std.zp* self, std._Container_proxy* _Ptr, ulong _Count)
    {
        hwu((void*)_Ptr, _Count, 16ul);
    }

    /// <summary>
    /// Requests _Count elements of 16 bytes from hwr with the flag set to true; the size matches
    /// what FreeZpBlock passes back to hwu.
    /// </summary>
    internal static std._Container_proxy* AllocateZpBlock(std.zp* self, ulong _Count)
    {
        return (std._Container_proxy*)hwr(_Count, 16ul, true);
    }

    internal static std._Container_proxy* PassContainerProxy(std.zp* self, std._Container_proxy* _Val)
    {
        return _Val;
    }

    internal static std.nq* CastNuToNq(std.StdSlot28* self)
    {
        return (std.nq*)self;
    }

    internal static std.nq* CastNuToNqAlt(std.StdSlot28* self)
    {
        return (std.nq*)self;
    }

    internal static std.nn* CastNuToNn(std.StdSlot28* self)
    {
        return (std.nn*)self;
    }

    internal static std.zd* CastZqToZd(std.StdSlot05* self)
    {
        return (std.zd*)self;
    }

    internal static std.zd* CastZqToZdAlt(std.StdSlot05* self)
    {
        return (std.zd*)self;
    }

    internal static std.zb* CastZqToZb(std.StdSlot05* self)
    {
        return (std.zb*)self;
    }

    internal static std.zg* CastZrToZg(std.StdSlot07* self)
    {
        return (std.zg*)self;
    }

    internal static std.zg* CastZrToZgAlt(std.StdSlot07* self)
    {
        return (std.zg*)self;
    }

    internal static std.ze* CastZrToZe(std.StdSlot07* self)
    {
        return (std.ze*)self;
    }

    /// <summary>
    /// Element size 112, as in FreeZbBlock.
    /// </summary>
    internal static void FreeZsBlock(std.zs* self, FBAudioDevices.TFBAudioDeviceDescription* _Ptr, ulong _Count)
    {
        hwu((void*)_Ptr, _Count, 112ul);
    }

    /// <summary>
    /// Element size 32, as in FreeNnBlock.
    /// </summary>
    internal static void FreeNvBlock(std.nv* self, std.SizeLimitEb* _Ptr, ulong _Count)
    {
        hwu((void*)_Ptr, _Count, 32ul);
    }
}
