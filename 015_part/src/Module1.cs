/*
 * Static helpers on Module1 that work on raw pointers to native-layout structures. Most of them
 * return their argument unchanged, view a pointer as another struct type, or return a fixed
 * constant. The rest copy a 64-bit or 32-bit value between pointed-to slots, compare values, or
 * pass work on to other Module1 helpers such as etl, etm, delete, fki, fkg, fli, gzz and haa. One
 * recurring shape runs a cleanup call and then frees the memory only when bit 0 of a flag is set.
 * Another runs a copy-style call on a target and hands the target to delete if that call throws.
 * No helper keeps state of its own, so every effect lands on memory reached through the pointers
 * callers pass in.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using BBEncoders;
using FBGraphics;
using FBOpenCL;
using json;

internal unsafe partial class Module1
{
    /// <summary>
    /// Returns true only when fpu reports a negative result for _Left against _Right; the first
    /// argument is never read. If fpu gave -1 the result would be true, and 0 or 1 would give
    /// false, so equal inputs compare false and the test is strict.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool glx(std.sv* a, std.cl* _Left, std.cl* _Right)
    {
        return fpu(_Left, _Right) < 0 ? true : false;
    }

    /// <summary>
    /// Returns the pointer it was given without reading or writing through it. gmd, gmf, gmr, gcz,
    /// gmt, gmu, gmv and the other one-line returns below follow the same rule.
    /// </summary>
    internal static std.vn* gmb(std.vn* a)
    {
        return a;
    }

    internal static std.vq* gmd(std.vq* a)
    {
        return a;
    }

    internal static std.vt* gmf(std.vt* a)
    {
        return a;
    }

    /// <summary>
    /// Reinterprets the std.uk pointer as std.ul without touching memory. Reads through the result
    /// are meaningful only if both types share their layout from offset zero; gna, iwf, ixd, ixf,
    /// ixu and iyb cast the same way.
    /// </summary>
    internal static std.ul* gml(std.uk* a)
    {
        return (std.ul*)a;
    }

    /// <summary>
    /// Calls etl with _Count, 8 as the per-item size and true, then casts the result to an array of
    /// JSON pointers. The std.xd argument is ignored, so whatever etl does on a zero or oversized
    /// count is what the caller gets; gnb is identical.
    /// </summary>
    internal static JSON** gmn(std.xd* a, ulong _Count)
    {
        return (JSON**)etl(_Count, 8ul, true);
    }

    internal static std.vk* iwf(std.vj* a)
    {
        return (std.vk*)a;
    }

    /// <summary>
    /// Returns the same fixed value whatever a points to. gnc, gnd and gne return this same
    /// constant, while gva, gvl, gvs and gvt return a smaller one and haf, hai, hak and has return
    /// a third.
    /// </summary>
    internal static ulong gmp(std.sa* a)
    {
        return 0x0FFF_FFFF_FFFF_FFFFul;
    }

    /// <summary>
    /// Works like gmn but casts the result to JSON objects and passes 16 as the per-item size. That
    /// size matches the 16 bytes gqi hands to delete for one JSON.
    /// </summary>
    internal static JSON* gmq(std.ye* a, ulong _Count)
    {
        return (JSON*)etl(_Count, 16ul, true);
    }

    internal static std.ye* gmr(std.ye* a)
    {
        return a;
    }

    internal static std.wn* gcz(std.wn* a)
    {
        return a;
    }

    internal static std.yj* gmt(std.yj* a)
    {
        return a;
    }

    internal static std.yk* gmu(std.yk* a)
    {
        return a;
    }

    internal static std.yl* gmv(std.yl* a)
    {
        return a;
    }

    /// <summary>
    /// Subtracts the 64-bit value at _Right from the one at a, then shifts the difference right by
    /// one. Subtraction binds tighter than the shift, and the shift is arithmetic: values 10 and 4
    /// give 3, while 4 and 9 give -5 &gt;&gt; 1 = -3.
    /// </summary>
    internal static long gmw(std.bm* a, std.bk* _Right)
    {
        return *(long*)a - *(long*)_Right >> 1;
    }

    /// <summary>
    /// Returns the plain difference of the two 64-bit values, without gmw's halving: 10 and 4 give
    /// 6.
    /// </summary>
    internal static long gmz(std.bh* a, std.bf* _Right)
    {
        return *(long*)a - *(long*)_Right;
    }

    internal static std.ul* gna(std.wc* a)
    {
        return (std.ul*)a;
    }

    internal static JSON** gnb(std.yc* a, ulong _Count)
    {
        return (JSON**)etl(_Count, 8ul, true);
    }

    internal static ulong gnc(std.xe* a, std._Nil tag)
    {
        return 0x0FFF_FFFF_FFFF_FFFFul;
    }

    internal static std.xe* ixd(std.ve* a)
    {
        return (std.xe*)a;
    }

    internal static std.vk* ixf(std.xi* a)
    {
        return (std.vk*)a;
    }

    internal static std.xe* ixu(std.vx* a)
    {
        return (std.xe*)a;
    }

    internal static ulong gnd(std.ye* _Al)
    {
        return 0x0FFF_FFFF_FFFF_FFFFul;
    }

    internal static ulong gne(std.ye* a)
    {
        return 0x0FFF_FFFF_FFFF_FFFFul;
    }

    internal static c.rg* gnk(c.rg* _Arg)
    {
        return _Arg;
    }

    internal static FBTypesCore.TMP4ToolsProgressorCallbackStub** gnl(FBTypesCore.TMP4ToolsProgressorCallbackStub** _Arg)
    {
        return _Arg;
    }

    internal static std.sf* gnm(std.sf* _Arg)
    {
        return _Arg;
    }

    internal static TFBGlobalError* gnq(TFBGlobalError* _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// Copies the 64-bit value stored at b into the first 8 bytes of a and returns a. The tag
    /// parameter only selects this overload and is never read.
    /// </summary>
    internal static std.wp* gns(std.wp* a, std._Zero_then_variadic_args_t tag, TLogInfoVAuto** b)
    {
        *(long*)a = *(long*)b;
        return a;
    }

    internal static std.uj* gnt(std.uj* _Arg)
    {
        return _Arg;
    }

    internal static std.un* gnw(std.un* _Arg)
    {
        return _Arg;
    }

    internal static std.ut* gob(std.ut* _Arg)
    {
        return _Arg;
    }

    internal static std.vn* goe(std.vn* _Arg)
    {
        return _Arg;
    }

    internal static std.vq* goh(std.vq* _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// Runs flh on _Ptr with b only when _Ptr is non-null, so a null target does nothing instead of
    /// being dereferenced. _Al is unused, and gtb behaves the same.
    /// </summary>
    internal static void goj(std.yl* _Al, TFBVideoEncoderParameters* _Ptr, TFBVideoEncoderParameters* b)
    {
        if (_Ptr != null)
        {
            flh(_Ptr, b);
        }
    }

    internal static std.vt* gok(std.vt* _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// Reports true for any two std.fn values, whatever they hold; gon, grw and grx also return
    /// true without reading their arguments.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool gom(std.fn* _Left, std.fn* _Right)
    {
        return true;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool gon(std.fp* _Left, std.fp* _Right)
    {
        return true;
    }

    internal static std.wf* goo(std.wf* _Arg)
    {
        return _Arg;
    }

    internal static std.wn* gop(std.wn* _Arg)
    {
        return _Arg;
    }

    internal static std.xe* goq(std.xe* _Arg)
    {
        return _Arg;
    }

    internal static std.yc* gor(std.yc* a, std.ye* A_0)
    {
        return a;
    }

    /// <summary>
    /// Empty body: calling it has no effect on _Ptr or the allocator argument. gtc, gow, gtf, gpd,
    /// gti, gpg, gtk, gpy, gub, gqh and the tag overloads such as gka, gkb, gkc, gpb, gpn, gpp and
    /// guk are empty too.
    /// </summary>
    internal static void gos(std.ye* _Al, JSON** _Ptr)
    {
    }

    /// <summary>
    /// Runs fki on the JSON object in place and never frees its memory, unlike gqi, which can also
    /// release the 16 bytes. gtd is identical.
    /// </summary>
    internal static void got(std.ye* _Al, JSON* _Ptr)
    {
        fki(_Ptr);
    }

    internal static void gka(std.fn* _Left, std.fn* _Right, std.cf tag)
    {
    }

    internal static void gkb(std.fn* A_0, std.fn* A_1, std.cg A_2)
    {
    }

    internal static void gkc(std.fp* _Left, std.fp* _Right, std.cf tag)
    {
    }

    internal static std.gb* gou(std.gb* _Arg)
    {
        return _Arg;
    }

    internal static void gow(std.wf* _Al, std.wg** _Ptr)
    {
    }

    internal static std.ul* gox(std.ul* _Arg)
    {
        return _Arg;
    }

    internal static std._Zero_then_variadic_args_t* goy(std._Zero_then_variadic_args_t* _Arg)
    {
        return _Arg;
    }

    internal static void gpb(TFBGlobalError* A_0, TFBGlobalError* A_1, std.un* A_2, std.cf tag)
    {
    }

    internal static std.yo* gpc(std.yo* a, std.ye* A_0)
    {
        return a;
    }

    internal static void gpd(std.yo* _Al, std._Container_proxy* _Ptr)
    {
    }

    internal static std._Container_proxy* gpe(std._Container_proxy* _Arg)
    {
        return _Arg;
    }

    internal static void gpg(std.yq* _Al, std.vh** _Ptr)
    {
    }

    internal static std.vk* gph(std.vk* _Arg)
    {
        return _Arg;
    }

    internal static std._Ref_count_base** gpm(std._Ref_count_base** _Arg)
    {
        return _Arg;
    }

    internal static void gpn(FBExporters.TFFMPEGMuxer* A_0, FBExporters.TFFMPEGMuxer* A_1, std.wu* A_2, std.cf tag)
    {
    }

    internal static void gpp(FBExporters.TFBCustomTrackParameters* A_0, FBExporters.TFBCustomTrackParameters* A_1, std.vn* A_2, std.cf tag)
    {
    }

    internal static TVLBitmap** gpu(TVLBitmap** _Arg)
    {
        return _Arg;
    }

    internal static JSON** gpv(JSON** _Arg)
    {
        return _Arg;
    }

    internal static sbyte* gpx(sbyte* _Arg)
    {
        return _Arg;
    }

    internal static void gpy(std.wf* _Al, TFBGlobalError* _Ptr)
    {
    }

    internal static std.wg** gqa(std.wg** _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// Stores the 8-byte value found at a into *_Ptr only when _Ptr is non-null; _Al is never read.
    /// The source a is dereferenced only inside that branch, so a null _Ptr leaves a untouched.
    /// gqd, gud and gue follow the same rule.
    /// </summary>
    internal static void gqb(std.wf* _Al, std.wg** _Ptr, std.wg** a)
    {
        if (_Ptr != null)
        {
            *(long*)_Ptr = *(long*)a;
        }
    }

    internal static std.vh** gqc(std.vh** _Arg)
    {
        return _Arg;
    }

    internal static void gqd(std.yq* _Al, std.vh** _Ptr, std.vh** a)
    {
        if (_Ptr != null)
        {
            *(long*)_Ptr = *(long*)a;
        }
    }

    internal static void gqh(JSON** _First, JSON** _Last, std.xd* _Al)
    {
    }

    /// <summary>
    /// Runs fki on the object, then frees its 16 bytes through delete only when bit 0 of A_0 is
    /// set. For A_0 = 1 or 3 the memory is released; for A_0 = 0 or 2 only fki runs. The same
    /// pointer is returned either way, so after a freeing call it must not be dereferenced.
    /// </summary>
    internal static void* gqi(JSON* a, uint A_0)
    {
        fki(a);
        if ((A_0 & 1) != 0)
        {
            delete(a, 16ul);
        }
        return a;
    }

    /// <summary>
    /// Same shape as gqi, but it cleans up with fln and frees 160 bytes when bit 0 of A_0 is set.
    /// </summary>
    internal static void* gqj(TFBAudioEncoderParameters* a, uint A_0)
    {
        fln(a);
        if ((A_0 & 1) != 0)
        {
            delete(a, 160ul);
        }
        return a;
    }

    /// <summary>
    /// Calls grs on a viewed as std.yp before returning it, so the two struct layouts must line up
    /// for grs to see valid data.
    /// </summary>
    internal static std.qz* gqw(std.qz* a)
    {
        grs((std.yp*)a);
        return a;
    }

    internal static std.uj* gqy(std.uj* a)
    {
        return a;
    }

    internal static std.ul* iyb(std.uk* a)
    {
        return (std.ul*)a;
    }

    /// <summary>
    /// Returns _Val unchanged and never reads a; grb below is empty and ignores its tag.
    /// </summary>
    internal static TFBGlobalError* gra(std.rc* a, TFBGlobalError* _Val)
    {
        return _Val;
    }

    internal static void grb(std.rc* a, std._Nil tag)
    {
    }

    internal static std.un* gre(std.un* a, std.un* _Right)
    {
        return a;
    }

    internal static std.ut* gls(std.ut* a, std.ut* _Right)
    {
        return a;
    }

    /// <summary>
    /// Orders two TFBGlobalError values by the signed 32-bit integer at their start; a is unused.
    /// Values 2 and 5 give true, while 5 and 2 or 5 and 5 give false.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool grf(std.ul* a, TFBGlobalError* _Left, TFBGlobalError* _Right)
    {
        return *(int*)_Left < *(int*)_Right;
    }

    internal static std.yd* grh(std.yd* a)
    {
        return a;
    }

    /// <summary>
    /// This two-argument overload returns a without copying anything from _Right. gmd, gmf, gri,
    /// grj, gqy, gre, gls and gte act the same, as do the SpecialName overloads gru, gmt, gmu and
    /// gmv.
    /// </summary>
    internal static std.vn* gmb(std.vn* a, std.vn* _Right)
    {
        return a;
    }

    internal static std.vq* gmd(std.vq* a, std.vq* _Right)
    {
        return a;
    }

    internal static std.vt* gmf(std.vt* a, std.vt* _Right)
    {
        return a;
    }

    internal static std.fn* gri(std.fn* a, std.fn* _Right)
    {
        return a;
    }

    internal static std.fp* grj(std.fp* a, std.fp* _Right)
    {
        return a;
    }

    internal static std.ul* iyc(std.wc* a)
    {
        return (std.ul*)a;
    }

    internal static std.wf* gbf(std.wf* a)
    {
        return a;
    }

    internal static TFBGlobalError* grt(TFBGlobalError* _Val)
    {
        return _Val;
    }

    [SpecialName]
    internal static std.yb* gru(std.yb* a, std.yb* other)
    {
        return a;
    }

    internal static std.yq* grv(std.yq* a)
    {
        return a;
    }

    [SpecialName]
    internal static std.yj* gmt(std.yj* a, std.yj* other)
    {
        return a;
    }

    [SpecialName]
    internal static std.yk* gmu(std.yk* a, std.yk* other)
    {
        return a;
    }

    [SpecialName]
    internal static std.yl* gmv(std.yl* a, std.yl* other)
    {
        return a;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool grw(std.gc* A_0, std.gc* A_1)
    {
        return true;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool grx(std.gb* A_0, std.gb* A_1)
    {
        return true;
    }

    internal static std.sf* gsd(std.sf* _Arg)
    {
        return _Arg;
    }

    internal static std.qs* gsf(std.qs* _Arg)
    {
        return _Arg;
    }

    internal static TLogInfoVAuto** gsl(TLogInfoVAuto** _Arg)
    {
        return _Arg;
    }

    internal static std.cl* gso(std.cl* _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// Stores the address b itself, not the value it points to, into the first 8 bytes of a. gwn,
    /// gyz, gsz, gtt, gtx and gui store addresses the same way, unlike gns and gxm, which copy the
    /// value stored at their source.
    /// </summary>
    internal static std.abb* gsp(std.abb* a, std.cl* b)
    {
        *(long*)a = (long)b;
        return a;
    }

    internal static std.dc* gsq(std.dc* a)
    {
        return a;
    }

    internal static std.cw* gsx(std.cw* _Src)
    {
        return _Src;
    }

    internal static std.cw** gsz(std.cw** _Dest, std.cw* _Src)
    {
        *(long*)_Dest = (long)_Src;
        return _Dest;
    }

    internal static void gtb(std.yl* a, TFBVideoEncoderParameters* _Ptr, TFBVideoEncoderParameters* b)
    {
        if (_Ptr != null)
        {
            flh(_Ptr, b);
        }
    }

    internal static void gtc(std.ye* a, JSON** _Ptr)
    {
    }

    internal static void gtd(std.ye* a, JSON* _Ptr)
    {
        fki(_Ptr);
    }

    internal static std.fp* gte(std.fp* a, std.gb* _Right)
    {
        return a;
    }

    internal static void gtf(std.wf* a, std.wg** _Ptr)
    {
    }

    internal static TPlatformInfo* gtg(TPlatformInfo* _Ptr)
    {
        return _Ptr;
    }

    /// <summary>
    /// Calls gzz on _Ptr with no null check, so _Ptr is handed on exactly as given; gwx and gzc do
    /// the same.
    /// </summary>
    internal static void gth(std.xa* a, TPlatformInfo* _Ptr)
    {
        gzz(_Ptr);
    }

    internal static void gti(std.yo* a, std._Container_proxy* _Ptr)
    {
    }

    internal static void gtk(std.yq* a, std.vh** _Ptr)
    {
    }

    internal static TAudioEncoderInfo* gtn(TAudioEncoderInfo* _Ptr)
    {
        return _Ptr;
    }

    internal static TVideoEncoderInfo* gtp(TVideoEncoderInfo* _Ptr)
    {
        return _Ptr;
    }

    internal static std.td* gtr(std.td* _Src)
    {
        return _Src;
    }

    internal static std.td** gtt(std.td** _Dest, std.td* _Src)
    {
        *(long*)_Dest = (long)_Src;
        return _Dest;
    }

    internal static TFBVideoEncoderParameters* gtv(TFBVideoEncoderParameters* _Src)
    {
        return _Src;
    }

    internal static TFBVideoEncoderParameters** gtx(TFBVideoEncoderParameters** _Dest, TFBVideoEncoderParameters* _Src)
    {
        *(long*)_Dest = (long)_Src;
        return _Dest;
    }

    /// <summary>
    /// Hands _Ptr to fli without freeing it; gxj and gzh match. gzx below adds the optional free.
    /// </summary>
    internal static void gty(std.vt* a, TFBVideoEncoderParameters* _Ptr)
    {
        fli(_Ptr);
    }

    internal static TDisplayAdapter* gtz(TDisplayAdapter* _Ptr)
    {
        return _Ptr;
    }

    /// <summary>
    /// Hands _Ptr to haa without a null check; gxk and gzi match, and gzy adds the optional free.
    /// </summary>
    internal static void gua(std.vz* a, TDisplayAdapter* _Ptr)
    {
        haa(_Ptr);
    }

    internal static void gub(std.wf* a, TFBGlobalError* _Ptr)
    {
    }

    internal static void gud(std.wf* a, std.wg** _Ptr, std.wg** b)
    {
        if (_Ptr != null)
        {
            *(long*)_Ptr = *(long*)b;
        }
    }

    internal static void gue(std.yq* a, std.vh** _Ptr, std.vh** b)
    {
        if (_Ptr != null)
        {
            *(long*)_Ptr = *(long*)b;
        }
    }

    internal static JSON** gug(JSON** _Src)
    {
        return _Src;
    }

    internal static JSON*** gui(JSON*** _Dest, JSON** _Src)
    {
        *(long*)_Dest = (long)_Src;
        return _Dest;
    }

    internal static void guk(JSON** A_0, JSON** A_1, std.xd* A_2, std.cf tag)
    {
    }

    internal static std.ut* gul(std.ut* _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// Forwards to gxu with a default std.cf value, so the tag's type picks which gxu overload
    /// runs. guz does the same with gya and a std.cg tag.
    /// </summary>
    internal static std.wk* gut(std.abc* a, void* _Where)
    {
        return gxu(a, _Where, default(std.cf));
    }

    internal static std.wq* guz(std.abd* a, void* _Where)
    {
        return gya(a, _Where, default(std.cg));
    }

    internal static ulong gva(std.rc* a)
    {
        return 0x07FF_FFFF_FFFF_FFFFul;
    }

    /// <summary>
    /// Reads the 64-bit value at a and returns it as a std.cw pointer, so a must hold an address; a
    /// stored 0 comes back as null.
    /// </summary>
    internal static std.cw* gvb(std.qy* a)
    {
        return (std.cw*)(*(long*)a);
    }

    /// <summary>
    /// Calls etm with _Ptr, _Count and 72, the same size gyb and gyh give etl, so a buffer from
    /// them comes back here with its count and size unchanged. gvi and gvr pass 32, gvo, hal and
    /// hav pass 72, and gyd and hac pass a count of 1 with 80 or 32.
    /// </summary>
    internal static void gvf(std.abe* a, std.abc* _Ptr, ulong _Count)
    {
        etm(_Ptr, _Count, 72ul);
    }

    internal static void gvi(std.abf* a, std.abd* _Ptr, ulong _Count)
    {
        etm(_Ptr, _Count, 32ul);
    }

    internal static ulong gvl(std.uj* a, std._Nil tag)
    {
        return 0x07FF_FFFF_FFFF_FFFFul;
    }

    /// <summary>
    /// Views the std.abg pointer as std.qs without touching memory; iyh is identical, and gvn and
    /// iyi give the std.lw view of the same address.
    /// </summary>
    internal static std.qs* gvm(std.abg* a)
    {
        return (std.qs*)a;
    }

    internal static std.qs* iyh(std.abg* a)
    {
        return (std.qs*)a;
    }

    internal static std.lw* gvn(std.abg* a)
    {
        return (std.lw*)a;
    }

    internal static void gvo(std.abh* a, std.abc* _Ptr, ulong _Count)
    {
        etm(_Ptr, _Count, 72ul);
    }

    /// <summary>
    /// Views the std.abi pointer as std.sf; iyj matches, and gvq and iyk give the std.lw view.
    /// </summary>
    internal static std.sf* gvp(std.abi* a)
    {
        return (std.sf*)a;
    }

    internal static std.sf* iyj(std.abi* a)
    {
        return (std.sf*)a;
    }

    internal static std.lw* gvq(std.abi* a)
    {
        return (std.lw*)a;
    }

    internal static void gvr(std.abj* a, std.abd* _Ptr, ulong _Count)
    {
        etm(_Ptr, _Count, 32ul);
    }

    internal static ulong gvs(std.wf* _Al)
    {
        return 0x07FF_FFFF_FFFF_FFFFul;
    }

    internal static ulong gvt(std.wf* a)
    {
        return 0x07FF_FFFF_FFFF_FFFFul;
    }

    internal static ulong* gvu(ulong* _Arg)
    {
        return _Arg;
    }

    internal static std.su* gvv(std.su* _Arg)
    {
        return _Arg;
    }

    internal static JSON* gvy(JSON* _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// Runs fkg on _Ptr with b. The constructed flag tracks whether that finished: a null _Ptr sets
    /// the flag and returns at once, doing nothing. gys, hbb, gyp and haz share this layout.
    /// </summary>
    internal static void gvz(std.xe* a, JSON* _Ptr, JSON* b)
    {
        JSON* target = _Ptr;
        bool constructed = false;
        try
        {
            if (_Ptr == null)
            {
                constructed = true;
                return;
            }
            fkg(_Ptr, b);
            constructed = true;
        }
        finally
        {
            if (!constructed)
            {
                // Only a throw from fkg leaves constructed false, so target is passed to delete
                // here while the exception keeps propagating to the caller.
                delete(target, _Ptr);
            }
        }
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool gwa(std.sf* _Arg)
    {
        return true;
    }

    internal static std.abf* gwb(std.abf* a, std.lw* _Right)
    {
        return a;
    }

    internal static std.abe* gwe(std.abe* a, std.lw* _Right)
    {
        return a;
    }

    /// <summary>
    /// Reinterprets a as std.uk and lets gyx build the result from _Val; the tag is not read. gwm
    /// below does the same through gyy.
    /// </summary>
    internal static std.wg* gwg(std.rc* a, std._Nil tag, TFBGlobalError* _Val)
    {
        return gyx((std.uk*)a, _Val);
    }

    internal static std.qz* gwh(std.qz* _Arg)
    {
        return _Arg;
    }

    internal static bool* gwi(bool* _Arg)
    {
        return _Arg;
    }

    internal static std.qz* gwj(std.qz* _Arg)
    {
        return _Arg;
    }

    internal static std._One_then_variadic_args_t* gwk(std._One_then_variadic_args_t* _Arg)
    {
        return _Arg;
    }

    internal static std.wg* gwm(std.rc* a, TFBGlobalError* _Val, std.rc._Copy_tag copyTag, std.cf tag)
    {
        return gyy((std.uk*)a, _Val);
    }

    internal static std.abb* gwn(std.abb* a, std.cl* _This_arg)
    {
        *(long*)a = (long)_This_arg;
        return a;
    }

    internal static std.piecewise_construct_t* gwo(std.piecewise_construct_t* _Arg)
    {
        return _Arg;
    }

    internal static std.abb* gwp(std.abb* _Arg)
    {
        return _Arg;
    }

    internal static std.dc* gwq(std.dc* _Arg)
    {
        return _Arg;
    }

    internal static std.qc* gws(std.qc* _Arg)
    {
        return _Arg;
    }

    internal static std.qc* gwt(std.qc* _Arg)
    {
        return _Arg;
    }

    internal static void gwx(std.ya* _Al, TPlatformInfo* _Ptr)
    {
        gzz(_Ptr);
    }

    internal static std.td* gxd(std.td* _Arg)
    {
        return _Arg;
    }

    internal static void gxj(std.yl* _Al, TFBVideoEncoderParameters* _Ptr)
    {
        fli(_Ptr);
    }

    internal static void gxk(std.ym* _Al, TDisplayAdapter* _Ptr)
    {
        haa(_Ptr);
    }

    internal static std.si* gxl(std.si* a, std._Exact_args_t tag, std.ls* _This_arg, std.lt* b)
    {
        return a;
    }

    /// <summary>
    /// Copies the 64-bit value stored at _Arg into the first 8 bytes of a and returns a.
    /// </summary>
    internal static std.abo* gxm(std.abo* a, FBTypesCore.TMP4ToolsProgressorCallbackStub** _Arg)
    {
        *(long*)a = *(long*)_Arg;
        return a;
    }

    internal static std._Really_trivial_ptr_iterator_tag* gxn(std._Really_trivial_ptr_iterator_tag* a, JSON*** A_0, JSON*** A_1)
    {
        return a;
    }

    internal static std.abe* gxp(std.abe* a, std.lw* _Right)
    {
        return a;
    }

    internal static std.qs* gxr(std.qs* _Val)
    {
        return _Val;
    }

    /// <summary>
    /// Reads the 64-bit values behind _Left and b and passes them by value to hbx, with a viewed as
    /// std.uy. gym and hay do the same, while gxy, gyk and hax pass their long pointers straight to
    /// hcb.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool gxs(std.kg tag, std.qs* a, ulong* _Left, ulong* b)
    {
        return hbx((std.uy*)a, *(long*)_Left, *(long*)b);
    }

    internal static std.abf* gxv(std.abf* a, std.lw* _Right)
    {
        return a;
    }

    internal static std.sf* gxx(std.sf* _Val)
    {
        return _Val;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool gxy(std.kg tag, std.sf* a, long* _Left, long* b)
    {
        return hcb(a, _Left, b);
    }

    /// <summary>
    /// Calls etl with _Count, 72 and true and casts the result to std.abc; gyh is identical, and
    /// gvf and gvo later pass the same 72 to etm.
    /// </summary>
    internal static std.abc* gyb(std.abe* a, ulong _Count)
    {
        return (std.abc*)etl(_Count, 72ul, true);
    }

    internal static std.uj* gqy(std.uj* a, std.uj* _Right)
    {
        return a;
    }

    /// <summary>
    /// Runs gyi on a viewed as std.vg before returning it; hae does the same for std.qc.
    /// </summary>
    internal static std.ra* gyc(std.ra* a)
    {
        gyi((std.vg*)a);
        return a;
    }

    /// <summary>
    /// Writes zero into the first 8 bytes of a and returns it; gcj does the same for std.vg.
    /// </summary>
    internal static std.ra* fyn(std.ra* a)
    {
        *(long*)a = 0L;
        return a;
    }

    internal static void gyd(std.vj* a, std.vh* _Pnode)
    {
        etm(_Pnode, 1ul, 80ul);
    }

    internal static std.lw* iyi(std.abg* a)
    {
        return (std.lw*)a;
    }

    internal static std.abc* gyh(std.abh* a, ulong _Count)
    {
        return (std.abc*)etl(_Count, 72ul, true);
    }

    internal static std.lw* iyk(std.abi* a)
    {
        return (std.lw*)a;
    }

    internal static std.vg* gcj(std.vg* a)
    {
        *(long*)a = 0L;
        return a;
    }

    internal static std.sf* gyj(std.sf* _Arg)
    {
        return _Arg;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool gyk(std.sf* _Obj, long* a, long* b)
    {
        return hcb(_Obj, a, b);
    }

    internal static std.qs* gyl(std.qs* _Arg)
    {
        return _Arg;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool gym(std.qs* _Obj, ulong* a, ulong* b)
    {
        return hbx((std.uy*)_Obj, *(long*)a, *(long*)b);
    }

    internal static std.cw* gyn(std.cw* _Arg)
    {
        return _Arg;
    }

    internal static TFBVideoEncoderParameters* gyo(TFBVideoEncoderParameters* _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// Runs hco on _Ptr with b, skipping the work when _Ptr is null. The finally block passes
    /// target to delete only if hco threw, leaving constructed false.
    /// </summary>
    internal static void gyp(std.yd* a, std.su* _Ptr, std.su* b)
    {
        std.su* target = _Ptr;
        bool constructed = false;
        try
        {
            if (_Ptr == null)
            {
                constructed = true;
                return;
            }
            hco(_Ptr, b);
            constructed = true;
        }
        finally
        {
            if (!constructed)
            {
                delete(target, _Ptr);
            }
        }
    }

    internal static void gys(std.ye* _Al, JSON* _Ptr, JSON* a)
    {
        JSON* target = _Ptr;
        bool constructed = false;
        try
        {
            if (_Ptr == null)
            {
                constructed = true;
                return;
            }
            fkg(_Ptr, a);
            constructed = true;
        }
        finally
        {
            if (!constructed)
            {
                delete(target, _Ptr);
            }
        }
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool gwa(std.sf* A_0, std.cg tag)
    {
        return true;
    }

    internal static std.abj* gyt(std.abj* a, std.lw* A_0)
    {
        return a;
    }

    internal static std.abh* gyv(std.abh* a, std.lw* A_0)
    {
        return a;
    }

    internal static std.abp* gyz(std.abp* a, std.cl* _Arg)
    {
        *(long*)a = (long)_Arg;
        return a;
    }

    /// <summary>
    /// Forwards all arguments to hch, with a reinterpreted as std.yq.
    /// </summary>
    internal static void gza(std.yd* a, std.su* _Ptr, std.piecewise_construct_t* b, std.abb* c, std.dc* d)
    {
        hch((std.yq*)a, _Ptr, b, c, d);
    }

    /// <summary>
    /// Forwards to hci, with a reinterpreted as std.wn.
    /// </summary>
    internal static void gzb(std.ut* a, std.cw* _Ptr, std.cw* b)
    {
        hci((std.wn*)a, _Ptr, b);
    }

    internal static void gzc(std.ya* a, TPlatformInfo* _Ptr)
    {
        gzz(_Ptr);
    }

    internal static void gzh(std.yl* _Al, TFBVideoEncoderParameters* _Ptr)
    {
        fli(_Ptr);
    }

    internal static void gzi(std.ym* _Al, TDisplayAdapter* _Ptr)
    {
        haa(_Ptr);
    }

    internal static std.sj* gzj(std.sj* a, std._Exact_args_t tag, std.lt* _This_arg)
    {
        return a;
    }

    internal static std.uj* gzr(std.uj* _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// Runs gzz on the object, then frees 72 bytes only when bit 0 of A_0 is set, and returns the
    /// same pointer either way.
    /// </summary>
    internal static void* gzs(TPlatformInfo* a, uint A_0)
    {
        gzz(a);
        if ((A_0 & 1) != 0)
        {
            delete(a, 72ul);
        }
        return a;
    }

    /// <summary>
    /// Runs fli and, when bit 0 of A_0 is set, frees 136 bytes; A_0 = 0 leaves the memory
    /// allocated.
    /// </summary>
    internal static void* gzx(TFBVideoEncoderParameters* a, uint A_0)
    {
        fli(a);
        if ((A_0 & 1) != 0)
        {
            delete(a, 136ul);
        }
        return a;
    }

    /// <summary>
    /// Runs haa and, when bit 0 of A_0 is set, frees 64 bytes; the pointer is returned whether or
    /// not it was freed.
    /// </summary>
    internal static void* gzy(TDisplayAdapter* a, uint A_0)
    {
        haa(a);
        if ((A_0 & 1) != 0)
        {
            delete(a, 64ul);
        }
        return a;
    }

    internal static void hac(std.uk* a, std.wg* _Pnode)
    {
        etm(_Pnode, 1ul, 32ul);
    }

    internal static std.qc* hae(std.qc* a)
    {
        gyi((std.vg*)a);
        return a;
    }

    internal static ulong haf(std.sv* a)
    {
        return 0x0333_3333_3333_3333ul;
    }

    /// <summary>
    /// Forwards a straight to haj and returns nothing.
    /// </summary>
    internal static void hag(std.abu* a)
    {
        haj(a);
    }

    internal static ulong hai(std.yd* a, std._Nil tag)
    {
        return 0x0333_3333_3333_3333ul;
    }

    internal static std.yd* ixv(std.vj* a)
    {
        return (std.yd*)a;
    }

    internal static std.yd* iya(std.xj* a)
    {
        return (std.yd*)a;
    }

    internal static ulong hak(std.yq* _Al)
    {
        return 0x0333_3333_3333_3333ul;
    }

    internal static void hal(std.abv* a, TAdapterOutput* _Ptr, ulong _Count)
    {
        etm(_Ptr, _Count, 72ul);
    }

    /// <summary>
    /// Views the std.abx pointer as an array of TAdapterOutput pointers; hap, hat, hau and haw give
    /// other views of the same address.
    /// </summary>
    internal static TAdapterOutput** hao(std.abx* a)
    {
        return (TAdapterOutput**)a;
    }

    internal static std.abv* hap(std.abx* a)
    {
        return (std.abv*)a;
    }

    internal static void haq(std.abx* a)
    {
    }

    internal static ulong has(std.yq* a)
    {
        return 0x0333_3333_3333_3333ul;
    }

    internal static std.abv* hat(std.aby* a)
    {
        return (std.abv*)a;
    }

    internal static std.abz* hau(std.abx* a)
    {
        return (std.abz*)a;
    }

    internal static void hav(std.aca* a, TAdapterOutput* _Ptr, ulong _Count)
    {
        etm(_Ptr, _Count, 72ul);
    }

    internal static std.abz* haw(std.aby* a)
    {
        return (std.abz*)a;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool hax(std.sf* _Obj, long* _Left, long* b)
    {
        return hcb(_Obj, _Left, b);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool hay(std.qs* _Obj, ulong* _Left, ulong* b)
    {
        return hbx((std.uy*)_Obj, *(long*)_Left, *(long*)b);
    }

    internal static void haz(std.yq* _Al, std.su* _Ptr, std.su* a)
    {
        std.su* target = _Ptr;
        bool constructed = false;
        try
        {
            if (_Ptr == null)
            {
                constructed = true;
                return;
            }
            hco(_Ptr, a);
            constructed = true;
        }
        finally
        {
            if (!constructed)
            {
                delete(target, _Ptr);
            }
        }
    }

    /// <summary>
    /// Returns _Node unchanged; neither a nor value is read.
    /// </summary>
    internal static std.vh* hba(std.sv* a, std.vh* _Node, std.su* value)
    {
        return _Node;
    }

    internal static void hbb(std.ye* _Al, JSON* _Ptr, JSON* a)
    {
        JSON* target = _Ptr;
        bool constructed = false;
        try
        {
            if (_Ptr == null)
            {
                constructed = true;
                return;
            }
            fkg(_Ptr, a);
            constructed = true;
        }
        finally
        {
            if (!constructed)
            {
                delete(target, _Ptr);
            }
        }
    }

    /// <summary>
    /// Copies the 32-bit value at b into the first 4 bytes of _Ptr only when _Ptr is non-null; hbg
    /// is identical.
    /// </summary>
    internal static void hbe(std.uj* a, TFBGlobalError* _Ptr, TFBGlobalError* b)
    {
        if (_Ptr != null)
        {
            *(int*)_Ptr = *(int*)b;
        }
    }

    internal static TFBGlobalError* hbf(TFBGlobalError* _Arg)
    {
        return _Arg;
    }

    internal static void hbg(std.uj* a, TFBGlobalError* _Ptr, TFBGlobalError* b)
    {
        if (_Ptr != null)
        {
            *(int*)_Ptr = *(int*)b;
        }
    }
}
