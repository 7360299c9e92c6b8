/*
 * Packs typed values into a growable byte array and reads them back, optionally moving the bytes
 * to and from a Stream. Stores append at ibWrite and fetches consume from ibRead. When a fetch
 * needs more bytes than are buffered, readAhead pulls just the shortfall from the stream through
 * ReadChunked, which also appends at ibWrite. With data types on, each value is preceded by an
 * EDataType tag byte that the matching fetch checks, and variable-length values carry an Int32
 * length before their bytes. Write and Flush send the buffered bytes to the stream and then Reset,
 * which bumps a cycle counter so that bookmarks taken earlier no longer validate.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.IO;

namespace ZenraTra.Net
{ public class BinaryBuffer
  {
    #region Types and constants
    /// <summary>
    /// Tag bytes written ahead of each value when data types are on. Min equals Unknown and is what
    /// peekType returns when tags are off.
    /// </summary>
    public enum EDataType : byte
    { Min                      = Unknown,
      Unknown                  = 127, /* evokes DEL character if textualized */
      Int                      = 128,
      BinaryLengthData         = 129,
      String                   = 130,
      ShortString              = 131,
      CompressedString         = 132,
      EncryptedString          = 133,
      CompressedEncryptedString= 134,
      EncryptedBinaryLengthData= 135,
      BinaryBuffer             = 136,
      DateTime                 = 137,
      IPAddress                = 138,
      Long                     = 139,
      Boolean                  = 140,
      Max                      = 141,
      User                     = 192,
      UserEncrypted            = 193,
    }
    /// <summary>
    /// True only for the three plain string tags that FetchAnyString accepts; the encrypted string
    /// tags give false.
    /// </summary>
    public static bool IsStringType(EDataType edt)
    { return    (EDataType.CompressedString == edt)
             || (EDataType.ShortString      == edt)
             || (EDataType.String           == edt);
    }
    /// <summary>
    /// A null on either side gives false, even when both are null. Two empty arrays give true.
    /// </summary>
    public static bool ArraysEqual(byte[] aba, byte[] abb)
    { if (  (null == aba)
         || (null == abb)
         ) return false;
      if (aba.Length != abb.Length)
        return false;
      for (int ib = 0; ib < aba.Length; ib++)
      { if (aba[ib] != abb[ib])
          return false;
      }
      return true; 
    }
    /// <summary>
    /// Minimum capacity: the size constructor raises smaller requests to this, so asking for 500
    /// bytes still allocates 20000.
    /// </summary>
    static int cbAllocInit      = 20000;
    /// <summary>
    /// StoreAnyString compares the character count, not the byte count, against this and
    /// cchStringMax to pick an encoding.
    /// </summary>
    static int cchShortStringMax= 100;
    static int cchStringMax     = 200;
    /// <summary>
    /// Byte size of an Int32 as BitConverter writes it (4); rawFetchInt advances ibRead by this
    /// after peeking.
    /// </summary>
    static int cbIntArray       = BitConverter.GetBytes(0).Length;
    static int cbLongArray      = BitConverter.GetBytes((Int64)0).Length;
    /// <summary>
    /// Lets Fetch&lt;T&gt; rebuild only T. Any other type name in the serialized data throws, and
    /// Fetch&lt;T&gt; turns that into a false return. The assembly name is not checked.
    /// </summary>
    class TypeBinder<T> : System.Runtime.Serialization.SerializationBinder
    { public override Type BindToType(string sAssembly, string sType)
      { if (sType != typeof(T).FullName) // only the asked type is built
          throw new System.Runtime.Serialization.SerializationException("BinaryBuffer.Fetch: unexpected type " + sType);
        return typeof(T);
      }
    }
    #endregion State
    #region Buffer bookmarking
    /// <summary>
    /// Decodes to cycle -1, which never equals a non-negative iCycle, so isValidBookmark rejects
    /// it.
    /// </summary>
    public static long ImpossibleBookmark
    { get { return -1; } } // != any valid bookmark
    #endregion Buffer bookmarking
    #region Member data state
    /// <summary>
    /// Backing array. Its length is the capacity; only the first ibWrite bytes hold data.
    /// </summary>
    byte[]  ab          = null;
    /// <summary>
    /// Counts store calls since the last Reset, so Flush can tell stored output apart from bytes
    /// that were only read in from the stream.
    /// </summary>
    int     cWrite      = 0;
    /// <summary>
    /// End of valid data; stores and stream reads both append here.
    /// </summary>
    int     ibWrite     = 0;
    /// <summary>
    /// Next byte to fetch; kept at or below ibWrite.
    /// </summary>
    int     ibRead      = 0;
    /// <summary>
    /// Both sides must agree on this setting, since it decides whether tag bytes are present.
    /// </summary>
    bool    bUseDataTypes= false;
    Stream  strm        = null;
    /// <summary>
    /// Bumped by every Reset and embedded in bookmarks from bit 33 upward.
    /// </summary>
    int     iCycle      = 0;
    bool    bAutoFlush  = false;
    /// <summary>
    /// Running totals of bytes moved through the stream; Reset does not clear them.
    /// </summary>
    int     cbRead      = 0;
    int     cbWritten   = 0;
    #endregion Member data state
    #region Construction/destruction
    /// <summary>
    /// strm may be null for a buffer used only in memory, but Write and any read that must pull
    /// from the stream then throw.
    /// </summary>
    public BinaryBuffer(int cbAlloc, Stream strm, bool bUseDataTypes, bool bAutoFlush)
    { this.strm         = strm;
      this.bUseDataTypes= bUseDataTypes;
      this.bAutoFlush   = bAutoFlush;
      if (cbAlloc < cbAllocInit)
              cbAlloc = cbAllocInit;
      ab = new byte[cbAlloc];
    }
    public BinaryBuffer(int cbAlloc, Stream strm, bool bUseDataTypes)
    : this(cbAlloc, strm, bUseDataTypes, false)
    { }
    /// <summary>
    /// Wraps the given array as it is, with the whole array counted as written data and reading
    /// starting at 0. A null array leaves ibWrite at 0.
    /// </summary>
    public BinaryBuffer(byte[] abPrepared, Stream strm, bool bUseDataTypes, bool bAutoFlush)
    { this.bUseDataTypes = bUseDataTypes;
      this.bAutoFlush    = bAutoFlush;
      this.strm          = strm;
      ab                 = abPrepared;
      if (null != ab)
        ibWrite = ab.Length;
    }
    public BinaryBuffer(byte[] abPrepared, Stream strm, bool bUseDataTypes)
    : this(abPrepared, strm, bUseDataTypes, false)
    { }
    /// <summary>
    /// Copies only the source's written bytes, so the new capacity equals the source Size and
    /// reading restarts at 0. The stream is shared, and the counters and store count start fresh.
    /// </summary>
    public BinaryBuffer(BinaryBuffer bb)
    { strm          = bb.strm;
      ab            = bb.SafeBytes();
      ibWrite       = bb.ibWrite;
      ibRead        = 0;
      bUseDataTypes = bb.UseDataTypes;
      bAutoFlush    = bb.AutoFlush;
    }
    public BinaryBuffer(Stream strm, bool bUseDataTypes, bool bAutoFlush)
    : this(cbAllocInit, strm, bUseDataTypes, bAutoFlush)
    { }
    public BinaryBuffer(Stream strm, bool bUseDataTypes)
    : this(strm, bUseDataTypes, false)
    { }
    public BinaryBuffer(bool bUseDataTypes, bool bAutoFlush)
    : this(cbAllocInit, null, bUseDataTypes, bAutoFlush)
    { }
    public BinaryBuffer(bool bUseDataTypes)
    : this(bUseDataTypes, false)
    { }
    public BinaryBuffer()
    : this(false, false)
    { }
    /// <summary>
    /// Discards all data and both positions but keeps the array and its capacity. Bumping iCycle
    /// voids every earlier bookmark.
    /// </summary>
    public void Reset()
    { ibWrite = ibRead = 0;
      cWrite  = 0;
      iCycle++;
    }
    #endregion Construction/destruction
    #region Properties
    public bool UseDataTypes
    { get { return bUseDataTypes; } }
    public bool AutoFlush
    { get { return bAutoFlush; } }
    public int  Offset
    { get { return ibRead; }
      // The end position is accepted: with 10 bytes written, 10 is allowed and 11 throws.
      set
      { if ((value < 0) || (value > ibWrite))
          throw new ApplicationException("BinaryBuffer: invalid offset");
        ibRead = value;
      }
    }
    public int  Size
    { get { return ibWrite; } }
    public int  Avail
    { get { return ibWrite - ibRead; } }
    public int  RemainsFree
    { get { return ab.Length - ibWrite; } }
    public int StreamBytesRead
    { get { return cbRead; } }
    public int StreamBytesWritten
    { get { return cbWritten; } }
    #endregion Properties
    #region Buffering workers
    /// <summary>
    /// Sends bytes 0 to ibWrite to the stream and then resets, which also drops any unread bytes.
    /// With nothing written it does nothing, not even a reset.
    /// </summary>
    public void Write()
    { if (ibWrite > 0)
      { if (null == strm)
          throw new ApplicationException("BinaryBuffer: no stream on write");
        strm.Write(ab, 0, ibWrite);
        cbWritten += ibWrite;
        Reset();
      }
    }
    /// <summary>
    /// Writes only when data exists and at least one store happened since Reset. Otherwise it just
    /// resets, so bytes that came in only by reading are discarded, not echoed back.
    /// </summary>
    public void Flush()
    { if ((ibWrite > 0) && (cWrite > 0))
           Write();
      else Reset();
    }
    /// <summary>
    /// The result packs cycle &lt;&lt; 33, the write flag &lt;&lt; 32 and the position. Example:
    /// cycle 2, write, Size 40 gives 17179869184 + 4294967296 + 40 = 21474836520.
    /// </summary>
    public long MakeBookmark(bool bWrite)
    { long iBookmark = bookmarkBase(bWrite);
      iBookmark += bWrite ? Size : Offset;
      return iBookmark;
    }
    /// <summary>
    /// Throws for a bookmark from an earlier cycle or one whose offset lies past the current end
    /// for its kind.
    /// </summary>
    public int GetBookmarkOffset(long iBookmark, out bool bWrite)
    { int iOffset = 0;
      if (!isValidBookmark(iBookmark, out bWrite, out iOffset))
        throw new ApplicationException("BinaryBuffer.GetBookmarkOffset: invalid bookmark given");
      return iOffset;
    }
    /// <summary>
    /// A write bookmark truncates the data back to the mark. A read bookmark can only move reading
    /// backward, since its offset must not exceed ibRead.
    /// </summary>
    public void RewindToBookmark(long iBookmark)
    { bool bWrite;
      int  iOffset = GetBookmarkOffset(iBookmark, out bWrite);
      if (bWrite)
      { if ((iOffset < 0) || (iOffset > ibWrite))
          throw new ApplicationException("BinaryBuffer.RewindToBookmark error (write)");
        ibWrite = iOffset; // throw away the old data
      }
      else
      { if ((iOffset < 0) || (iOffset > ibRead))
          throw new ApplicationException("BinaryBuffer.RewindToBookmark error (read)");
        ibRead = iOffset;
      }
    }
    /// <summary>
    /// Returns the live internal array, usually longer than the data; only the first iLength bytes
    /// count. A later store that grows the buffer replaces this array.
    /// </summary>
    public byte[] Bytes(out int iLength)
    { iLength = ibWrite;
      return ab;
    }
    /// <summary>
    /// Copies a range that must lie inside the written data. A zero length throws, which is why the
    /// parameterless overload returns a new empty array itself.
    /// </summary>
    public byte[] SafeBytes(int iOffset, int cbLength)
    { byte[] abCopy;
      if ((iOffset < 0) || (cbLength < 1))
        throw new ApplicationException("BinaryBuffer.SafeBytes: offset must be >= 0 and length must be > 0");
      if (iOffset + cbLength > ibWrite)
        throw new ApplicationException("BinaryBuffer.SafeBytes: offset and/or length out of range");
      abCopy = new byte[cbLength];
      Array.Copy(ab, iOffset, abCopy, 0, abCopy.Length);
      return abCopy;
    }
    public byte[] SafeBytes()
    { return (0 == ibWrite) ? new byte[0] : SafeBytes(0, ibWrite); }
    /// <summary>
    /// Appends raw bytes with no tag and no length, so the reader must know the count and use
    /// Fetch(int).
    /// </summary>
    public void Store(byte[] abNew)
    { rawAppend(abNew, 0, abNew.Length);
      handleAutoFlush(true); 
    }
    public void Store(byte[] abNew, int iOffset, int iLength)
    { rawAppend(abNew, iOffset, iLength);
      handleAutoFlush(true); 
    }
    /// <summary>
    /// Pulls any missing bytes from the stream first, then returns a copy and advances ibRead.
    /// </summary>
    public byte[] Fetch(int cb)
    { readAhead(cb);
      byte[] abFetched= new byte[cb];
      Array.Copy(ab, ibRead, abFetched, 0, cb);
      ibRead += cb;
      handleAutoFlush(false);
      return abFetched;
    }
    public int ReadChunked(int cbDataMax)
    { return ReadChunked(cbDataMax, false); }
    /// <summary>
    /// Grows capacity first so that cbDataMax bytes fit at ibWrite. It loops because Stream.Read
    /// may return fewer bytes than asked. A read of 0 marks the end of the stream: it throws unless
    /// underrun is allowed, and then returns the partial count. Bytes read here raise Avail but not
    /// cWrite.
    /// </summary>
    public int ReadChunked(int cbDataMax, bool bAllowUnderrun)
    { int cbChunkRead, cbThisRead;
      grow(cbDataMax);
      if ((cbDataMax > 0) && (null == strm))
        throw new ApplicationException("BinaryBuffer: no stream on read");
      for (cbChunkRead = 0;
           cbChunkRead < cbDataMax;
           )
      { cbThisRead    = strm.Read(ab, ibWrite, cbDataMax - cbChunkRead); 
        if (cbThisRead < 1)
        { if (!bAllowUnderrun)
            throw new ApplicationException("BinaryBuffer.ReadChunked error");
          break;
        }
        cbChunkRead   += cbThisRead;
        cbRead        += cbThisRead;
        ibWrite       += cbThisRead;
      }
      return cbChunkRead;
    }
    /// <summary>
    /// Overwrites an int stored earlier, such as a placeholder count patched once the data that
    /// follows is written. The bookmark must be a write bookmark taken just before StoreInt, so
    /// with tags on its offset points at the Int tag.
    /// </summary>
    public void UpdateInt(int i, long iBookmark)
    { bool bWrite;
      int  iOffset  = GetBookmarkOffset(iBookmark, out bWrite);
      if (!bWrite)
        throw new ApplicationException("BinaryBuffer.UpdateInt: invalid bookmark");
      byte[] abData = BitConverter.GetBytes(i);
      int    cbData = abData.Length + (UseDataTypes ? 1 : 0);
      // Example: bookmark offset 10 with tags on needs 5 bytes, so ibWrite must be at least 15.
      if ((ibWrite - iOffset - cbData) < 0)
        throw new ApplicationException("BinaryBuffer.UpdateInt: out of range");
      if (UseDataTypes)
      { if ((byte)EDataType.Int != ab[iOffset])
          throw new ApplicationException("BinaryBuffer.UpdateInt: invalid offset");
        iOffset++;
      }
      Array.Copy(abData, 0, ab, iOffset, abData.Length);
    }
    /// <summary>
    /// Tag and then 4 BitConverter bytes, with no length prefix; StoreLong writes 8 bytes the same
    /// way.
    /// </summary>
    public void StoreInt(int i)
    { rawStoreTypeAndData(EDataType.Int, false, BitConverter.GetBytes(i));
      handleAutoFlush(true); 
    }
    public int FetchInt()
    { verifyType(EDataType.Int);
      int i = rawFetchInt();
      handleAutoFlush(false);
      return i;
    }
    public void StoreLong(long l)
    { rawStoreTypeAndData(EDataType.Long, false, BitConverter.GetBytes(l));
      handleAutoFlush(true); 
    }
    public long FetchLong()
    { verifyType(EDataType.Long);
      long l = rawFetchLong();
      handleAutoFlush(false);
      return l;
    }
    /// <summary>
    /// A single byte of 0 or 1 after the tag. On fetch, Convert.ToBoolean treats any nonzero byte
    /// as true.
    /// </summary>
    public void StoreBoolean(bool b)
    { storeType(EDataType.Boolean);
      rawStoreByte(Convert.ToByte(b));
      handleAutoFlush(true); 
    }
    public bool FetchBoolean()
    { verifyType(EDataType.Boolean);
      bool b = Convert.ToBoolean(rawFetchByte());
      handleAutoFlush(false);
      return b;
    }
    /// <summary>
    /// Untagged even when data types are on, so FetchByte must be paired with it exactly.
    /// </summary>
    public void StoreByte(byte b)
    { rawStoreByte(b);
      handleAutoFlush(true); 
    }
    public byte FetchByte()
    { byte b = rawFetchByte();
      handleAutoFlush(false);
      return b;
    }
    /// <summary>
    /// Tag, Int32 length, then the bytes.
    /// </summary>
    public void StoreLengthAndData(byte[] abData, int iOffset, int iLength)
    { rawStoreTypeAndData(EDataType.BinaryLengthData, true, abData, iOffset, iLength);
      handleAutoFlush(true); 
    }
    public void StoreLengthAndData(byte[] abData)
    { rawStoreTypeAndData(EDataType.BinaryLengthData, true, abData);
      handleAutoFlush(true); 
    }
    /// <summary>
    /// Writes a tag, a byte holding the nested buffer's tag mode, then its written bytes with a
    /// length; its spare capacity is not written. FetchBuffer wraps that payload in a new buffer on
    /// the stream it is given.
    /// </summary>
    public void StoreBuffer(BinaryBuffer bb)
    { storeType(EDataType.BinaryBuffer);
      rawStoreByte(Convert.ToByte(bb.UseDataTypes));
      rawStoreLengthAndData(bb.ab, 0, bb.Size);
      handleAutoFlush(true); 
    }
    public BinaryBuffer FetchBuffer(Stream strmUse)
    { verifyType(EDataType.BinaryBuffer);
      byte   bBufUseDataTypes= rawFetchByte();
      byte[] abBuf        = rawFetchLengthAndData();
      handleAutoFlush(false);
      return new BinaryBuffer(abBuf, strmUse, Convert.ToBoolean(bBufUseDataTypes));
    }
    /// <summary>
    /// A null or empty password falls back to plain BinaryLengthData, so the fetch side must pass
    /// an equally empty password. The length prefix records the encrypted size.
    /// </summary>
    public void StoreEncryptedLengthAndData(byte[] abData, string sPassword)
    { if (String.IsNullOrEmpty(sPassword))
      { StoreLengthAndData(abData);
        return;
      }
      byte[] abEncrypted = ZenraTra.Encryption.RijndaelStream.EncryptOnce(
                              abData, sPassword, true);
      rawStoreTypeAndData(EDataType.EncryptedBinaryLengthData, true, abEncrypted);
      handleAutoFlush(true); 
    }
    public byte[] FetchEncryptedLengthAndData(string sPassword)
    { byte[] abData = null;
      if (String.IsNullOrEmpty(sPassword))
      { abData = FetchLengthAndData();
      }
      else
      { byte[] abEncrypted = rawFetchTypeAndData(EDataType.EncryptedBinaryLengthData);
        abData = ZenraTra.Encryption.RijndaelStream.DecryptOnce(
                                                abEncrypted, sPassword, true);
        handleAutoFlush(false);
      }
      return abData;
    }
    public byte[] FetchLengthAndData()
    { byte[] abData     = rawFetchTypeAndData(EDataType.BinaryLengthData);
      handleAutoFlush(false);
      return abData;
    }
    /// <summary>
    /// UTF-16 bytes, so the length field is twice the character count, for example 6 for "abc".
    /// </summary>
    public void StoreString(string s)
    { byte[] abString   = Encoding.Unicode.GetBytes(s);
      rawStoreTypeAndData(EDataType.String, true, abString);
      handleAutoFlush(true); 
    }
    public string FetchString()
    { byte[] abString   = rawFetchTypeAndData(EDataType.String);
      handleAutoFlush(false);
      return Encoding.Unicode.GetString(abString);
    }
    public void StoreEncryptedString(string s, string sPassword)
    { if (String.IsNullOrEmpty(sPassword))
      { StoreString(s);
        return;
      }
      byte[] abString    = Encoding.Unicode.GetBytes(s);
      byte[] abEncrypted = ZenraTra.Encryption.RijndaelStream.EncryptOnce(
                              abString, sPassword, true);
      rawStoreTypeAndData(EDataType.EncryptedString, true, abEncrypted);
      handleAutoFlush(true); 
    }
    public string FetchEncryptedString(string sPassword)
    { if (String.IsNullOrEmpty(sPassword))
        return FetchString();
      byte[] abEncrypted = rawFetchTypeAndData(EDataType.EncryptedString);
      byte[] abString    = ZenraTra.Encryption.RijndaelStream.DecryptOnce(
                                            abEncrypted, sPassword, true);
      handleAutoFlush(false);
      return Encoding.Unicode.GetString(abString);
    }
    /// <summary>
    /// Compresses first and then encrypts; the fetch reverses the order.
    /// </summary>
    public void StoreCompressedEncryptedString(string s, string sPassword)
    { if (String.IsNullOrEmpty(sPassword))
      { StoreCompressedString(s);
        return;
      }
      byte[] abString    =
             ICSharpCode.SharpZipLib.Zip.Compression.Streams.ZTempStream.CompressFromString(s);
      byte[] abEncrypted = ZenraTra.Encryption.RijndaelStream.EncryptOnce(
                                            abString, sPassword, true);
      rawStoreTypeAndData(EDataType.CompressedEncryptedString, true, abEncrypted);
      handleAutoFlush(true); 
    }
    public string FetchCompressedEncryptedString(string sPassword)
    { if (String.IsNullOrEmpty(sPassword))
        return FetchCompressedString();
      byte[] abEncrypted = rawFetchTypeAndData(EDataType.CompressedEncryptedString);
      byte[] abString    = ZenraTra.Encryption.RijndaelStream.DecryptOnce(
                                                    abEncrypted, sPassword, true);
      string s =
              ICSharpCode.SharpZipLib.Zip.Compression.Streams.ZTempStream
                         .DecompressToString(abString, Encoding.Unicode);
      handleAutoFlush(false);
      return s;
    }
    /// <summary>
    /// The byte count must fit in one length byte: the limit is 254 bytes, that is 127 characters.
    /// 128 characters give 256 bytes and throw.
    /// </summary>
    public void StoreShortString(string s)
    { byte[] abString   = Encoding.Unicode.GetBytes(s);
      if (abString.Length >= 255)
        throw new ApplicationException("BinaryBuffer.StoreShortString: overlength string write");
      storeType(EDataType.ShortString);
      grow(abString.Length + 1);
      ab[ibWrite++] = Convert.ToByte(abString.Length);
      rawAppend(abString);            
      handleAutoFlush(true);
    }
    public string FetchShortString()
    { verifyType(EDataType.ShortString);
      string s  = String.Empty;
      // A length of 0 returns an empty string without reading further.
      int    cb = rawFetchByte();
      if (cb > 0)
      { readAhead(cb);
        // Decodes straight from the buffer, then advances through the Offset setter.
        s = Encoding.Unicode.GetString(ab, Offset, cb);
        Offset += cb;
      }
      handleAutoFlush(false);
      return s;
    }
    /// <summary>
    /// Stores UTC ticks as 8 bytes with a length. The fetch builds an unspecified-kind DateTime,
    /// which ToLocalTime treats as UTC and converts to local time.
    /// </summary>
    public void StoreDateTime(DateTime dt)
    { DateTime dtGMT = dt.ToUniversalTime();
      long     i     = dtGMT.Ticks;
      byte[]   abTicks = BitConverter.GetBytes(i);
      rawStoreTypeAndData(EDataType.DateTime, true, abTicks);
      handleAutoFlush(true);
    }
    public DateTime FetchDateTime()
    { byte[]   abTicks = rawFetchTypeAndData(EDataType.DateTime);
      long     i       = BitConverter.ToInt64(abTicks, 0);
      DateTime dtGMT   = new DateTime(i);
      handleAutoFlush(false);
      return dtGMT.ToLocalTime();
    }
    /// <summary>
    /// The address bytes go with a length prefix, 4 for IPv4 or 16 for IPv6, and the fetch rebuilds
    /// the address from them.
    /// </summary>
    public void StoreIPAddress(IPAddress ip)
    { rawStoreTypeAndData(EDataType.IPAddress, true, ip.GetAddressBytes());
      handleAutoFlush(true);
    }
    public IPAddress FetchIPAddress()
    { byte[] abAddress = rawFetchTypeAndData(EDataType.IPAddress);
      handleAutoFlush(false);
      return new IPAddress(abAddress);
    }
    public void StoreCompressedString(string s)
    { byte[] abString = ICSharpCode.SharpZipLib.Zip.Compression.Streams.ZTempStream
                                   .CompressFromString(s);
      rawStoreTypeAndData(EDataType.CompressedString, true, abString);
      handleAutoFlush(true);
    }
    public string FetchCompressedString()
    { byte[] abString = rawFetchTypeAndData(EDataType.CompressedString);
      string s =
              ICSharpCode.SharpZipLib.Zip.Compression.Streams.ZTempStream
                         .DecompressToString(abString, Encoding.Unicode);
      handleAutoFlush(false);
      return s;
    }
    /// <summary>
    /// Picks the encoding by character count: 50 characters gives ShortString, 150 gives String and
    /// 300 gives CompressedString. Tags are required so that FetchAnyString can peek at which one
    /// was used.
    /// </summary>
    public void StoreAnyString(string s)
    { if (!UseDataTypes) throw new ApplicationException("BinaryBuffer.StoreAnyString: data type usage required");
      if (s.Length < cchShortStringMax)
      { StoreShortString(s);
      }
      else if (s.Length < cchStringMax)
      { StoreString(s);
      }
      else
      { StoreCompressedString(s);
      }
      handleAutoFlush(true);
    }
    public string FetchAnyString()
    { if (!UseDataTypes) throw new ApplicationException("BinaryBuffer.FetchAnyString: data type usage required");
      // Peeking leaves the tag in place, so the chosen fetch reads and checks it again.
      switch (PeekType())
      { case EDataType.ShortString:     return FetchShortString();
        case EDataType.String:          return FetchString();
        case EDataType.CompressedString:return FetchCompressedString();
        default: throw new ApplicationException("BinaryBuffer.FetchAnyString: invalid string type");
      }
    }
    /// <summary>
    /// Without tags it returns Min without reading. With tags it may pull one byte from the stream,
    /// but it does not consume it.
    /// </summary>
    public EDataType PeekType()
    { return peekType(); }
    /// <summary>
    /// Serializes with BinaryFormatter. With a password the bytes are encrypted and tagged
    /// UserEncrypted, otherwise tagged User, and either way written with a length.
    /// </summary>
    public void Store<T>(T t, string sPassword=null)
    { using (MemoryStream ms = new MemoryStream())
      { var formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
        formatter.Serialize(ms, t);
        byte[] abObject = ms.ToArray();
        var edtForStore = String.IsNullOrEmpty(sPassword) ? EDataType.User
                                                           : EDataType.UserEncrypted;
        if (EDataType.UserEncrypted == edtForStore)
          abObject = ZenraTra.Encryption.RijndaelStream.EncryptOnce(abObject, sPassword, true);
        rawStoreTypeAndData(edtForStore, true, abObject);
        handleAutoFlush(true);
      }
    }
    /// <summary>
    /// Returns false instead of throwing on a tag mismatch, a decryption failure or a binder
    /// rejection, and restores ibRead so a different fetch can be tried. Bytes already pulled from
    /// the stream stay buffered.
    /// </summary>
    public bool Fetch<T>(out T t, string sPassword=null)
    { bool bSuccessful = false;
      int  ibReadStart = ibRead;
      t = default(T);
      try
      { var edtFetch = String.IsNullOrEmpty(sPassword) ? EDataType.User
                                                       : EDataType.UserEncrypted;
        byte[] abObject= rawFetchTypeAndData(edtFetch);
        if (EDataType.UserEncrypted == edtFetch)
          abObject= ZenraTra.Encryption.RijndaelStream.DecryptOnce(abObject, sPassword, true);
        using (MemoryStream ms = new MemoryStream(abObject))
        { var formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
          formatter.Binder = new TypeBinder<T>();
          t             = (T)formatter.Deserialize(ms);
        }
        handleAutoFlush(false);
        bSuccessful = true;
      }
      catch
      { ibRead = ibReadStart; }
      return bSuccessful;
    }
    #endregion Buffering workers API
    #region Buffering workers internals
    /// <summary>
    /// Bits 33 and up hold the cycle, bit 32 the write flag, and MakeBookmark adds the position in
    /// the low 32 bits.
    /// </summary>
    protected long bookmarkBase(bool bWrite)
    { return ((long)iCycle << 33) + ((long)((bWrite) ? 1 : 0) << 32);
    }
    /// <summary>
    /// Decodes the fields packed by bookmarkBase and MakeBookmark. The offset must not pass the
    /// current write end for write bookmarks, or the read position for read bookmarks.
    /// </summary>
    protected bool isValidBookmark(long lBookmark, out bool bWrite, out int iOffset)
    { bWrite  = (0 != ((lBookmark >> 32)&1));
      iOffset = (int)(lBookmark & 0xffffffff);
      int iCycleBookmark = (int)(lBookmark >> 33); 
      int iMax = (bWrite) ? ibWrite : ibRead;
      return (iCycle == iCycleBookmark)
            && (iOffset >= 0)
            && (iOffset <= iMax);
    }
    /// <summary>
    /// Stores pass true so cWrite counts them. With AutoFlush every call flushes; after fetches
    /// alone, Flush only resets, dropping any bytes still buffered.
    /// </summary>
    protected void handleAutoFlush(bool bAfterWrite)
    { if (bAfterWrite)
        cWrite++;
      if (AutoFlush)
        Flush();
    }
    /// <summary>
    /// Reads exactly the shortfall. For example, 4 bytes needed with 1 available reads 3. The end
    /// of the stream throws inside ReadChunked.
    /// </summary>
    protected void readAhead(int cb)
    { if (Avail >= cb)
        return;
      int cbNeed  = cb - Avail;
      int cbChunkRead = ReadChunked(cbNeed);
      if (cbNeed != cbChunkRead)
        throw new ApplicationException("BinaryBuffer.readAhead: underflow");
    }
    protected void rawAppend(byte[] abNew)
    { rawAppend(abNew, 0, abNew.Length); }
    /// <summary>
    /// Grows first so that the copy at ibWrite fits.
    /// </summary>
    protected void rawAppend(byte[] abNew, int iOffset, int iLength)
    { grow(iLength);
      Array.Copy(abNew, iOffset, ab, ibWrite, iLength);
      ibWrite+= iLength;
    }
    protected void rawAppend(byte b)
    { grow(1);
      ab[ibWrite++] = b;
    }
    protected void rawStoreTypeAndData(EDataType edt, bool bStoreLength, byte[] abData)
    { rawStoreTypeAndData(edt, bStoreLength, abData, 0, abData.Length); }
    /// <summary>
    /// With tags off no tag is written, and the length is written only when bStoreLength is set.
    /// </summary>
    protected void rawStoreTypeAndData(EDataType edt, bool bStoreLength, byte[] abData,
                                     int iOffset, int iLength)
    { storeType(edt);
      if (bStoreLength)
        rawStoreLength(iLength);
      rawAppend(abData, iOffset, iLength);
    }
    protected void rawStoreLengthAndData(byte[] abData)
    { rawStoreLengthAndData(abData, 0, abData.Length); }
    protected void rawStoreLengthAndData(byte[] abData, int iOffset, int iLength)
    { rawStoreLength(iLength);
      rawAppend(abData, iOffset, iLength);
    }
    protected byte[] rawFetchTypeAndData(EDataType edt)
    { verifyType(edt);
      return rawFetchLengthAndData();
    }
    /// <summary>
    /// Reads the Int32 length and then that many bytes; a length of 0 gives an empty array.
    /// </summary>
    protected byte[] rawFetchLengthAndData()
    { int   cb = rawFetchLength();
      readAhead(cb);
      byte[] abData = new byte[cb];
      Array.Copy(ab, ibRead, abData, 0, cb);
      ibRead+= cb;
      return abData;
    }
    protected void storeType(EDataType edt)
    { if (!UseDataTypes)
        return;
      rawAppend((byte)edt);
    }
    protected EDataType fetchType()
    { if (!UseDataTypes)
        throw new ApplicationException("BinaryBuffer: invalid type fetch");
      return (EDataType)rawFetchByte();
    }
    protected EDataType peekType()
    { if (!UseDataTypes)
        return EDataType.Min;
      return (EDataType)rawPeekByte();
    }
    /// <summary>
    /// With tags off it passes without reading, so mismatched fetches are not detected. With tags
    /// on the tag byte is consumed before the check, even on a mismatch.
    /// </summary>
    protected bool verifyType(EDataType edt)
    { if (!UseDataTypes)
        return true;
      EDataType edtFetched = fetchType();
      if (edt != edtFetched)
        throw new ApplicationException("BinaryBuffer: data type mismatch");
      return true;
    }
    protected void rawStoreLength(int i)
    { rawStoreInt(i); }
    protected int rawFetchLength()
    { return rawFetchInt(); }
    protected void rawStoreInt(int i)
    { byte[] abInt = BitConverter.GetBytes(i);
      rawAppend(abInt);
    }
    protected int rawFetchInt()
    { int i = rawPeekInt();
      ibRead+= cbIntArray;
      return i;
    }
    /// <summary>
    /// Reads without advancing; the byte order follows BitConverter on this machine.
    /// </summary>
    protected int rawPeekInt()
    { byte[] abInt = new byte[cbIntArray];
      readAhead(abInt.Length);
      Array.Copy(ab, ibRead, abInt, 0, abInt.Length);
      return BitConverter.ToInt32(abInt, 0);
    }
    protected Int64 rawFetchLong()
    { Int64 l = rawPeekLong();
      ibRead+= cbLongArray;
      return l;
    }
    protected Int64 rawPeekLong()
    { byte[] abLong = new byte[cbLongArray];
      readAhead(abLong.Length);
      Array.Copy(ab, ibRead, abLong, 0, abLong.Length);
      return BitConverter.ToInt64(abLong, 0);
    }
    protected void rawStoreByte(byte b)
    { rawAppend(b); }
    protected byte rawPeekByte()
    { readAhead(1);
      return ab[ibRead];
    }
    protected byte rawFetchByte()
    { readAhead(1);
      return ab[ibRead++];
    }
    /// <summary>
    /// The new size is what is needed plus half again. Example: capacity 20000 with 19990 written
    /// and 30 needed gives cbNeed 20020 and an allocation of 30030. An empty array needing 1 byte
    /// is raised to 2.
    /// </summary>
    protected void grow(int cbAdditionalRequired)
    { while (RemainsFree < cbAdditionalRequired)
      { int  cbNeed = ab.Length + (cbAdditionalRequired - RemainsFree);
        int cbAlloc = cbNeed + (cbNeed/2);
        if (cbAlloc < 2)
          cbAlloc   = 2;
        byte [] abNew = new byte[cbAlloc];
        Array.Copy(ab, 0, abNew, 0, ab.Length);
        ab = abNew;
      }
    }
    #endregion Buffering workers internals
  }
}
