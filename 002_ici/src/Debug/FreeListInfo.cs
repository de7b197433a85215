/*
 * Collects one record per free list that the native library reports for a node. GetFrom hands a
 * static callback and a cookie wrapping a managed list to the native call, and each callback
 * appends a record to that list, which becomes the returned array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static ici.util;

namespace ici.Debug
{
  public sealed class FreeListInfo
  {
    private FreeListInfo(cstr listname, ushort itemsize, ushort listsize, ushort usedsize)
    {
      ListName = listname;
      ItemSize = itemsize;
      ListSize = listsize;
      UsedSize = usedsize;
    }

    public readonly String ListName;
    public readonly UInt32 ItemSize;
    public readonly UInt32 ListSize;
    public readonly UInt32 UsedSize;

    public static FreeListInfo[] GetFrom(IciNode node)
    {
      List<FreeListInfo> lst = new List<FreeListInfo>();
      nint cookie = cookie_marshal.MakePtr(lst);
      native.flist_cbd cbd = flist_cb;
      nint res = native.ici_flist_info(node, cbd, cookie);
      // Keeps the delegate reachable until the native call has returned, so it is not collected
      // while native code may still invoke it.
      GC.KeepAlive(cbd);
      cookie_marshal.FreePtr(cookie);
      util.LogIciRes(res);
      return lst.ToArray();
    }
    private static void flist_cb(nint name, ushort itemsize, ushort listsize, ushort usedsize, nint cookie)
    {
      List<FreeListInfo> lst = cookie_marshal.GetObject(cookie) as List<FreeListInfo>;
      lst.Add(new FreeListInfo((cstr)name, itemsize, listsize, usedsize));
    }
  }
}
