// Stand-in for Steamworks.NET's id and handle types: plain wrappers around a number.
using System;

namespace Steamworks
{
    /// <summary>
    /// Unlike Steamworks.NET, these wrappers offer no explicit conversions to or from the raw
    /// number and no IComparable, so code must use the constructor and the public field.
    /// </summary>
    public struct CSteamID : IEquatable<CSteamID>
    {
        public ulong m_SteamID;


        public CSteamID(ulong steamId)
        {
            m_SteamID = steamId;
        }


        public bool Equals(CSteamID other) => m_SteamID == other.m_SteamID;
        public override bool Equals(object obj) => obj is CSteamID other && Equals(other);
        public override int GetHashCode() => m_SteamID.GetHashCode();
        public override string ToString() => m_SteamID.ToString(System.Globalization.CultureInfo.InvariantCulture);
        public static bool operator ==(CSteamID a, CSteamID b) => a.m_SteamID == b.m_SteamID;
        public static bool operator !=(CSteamID a, CSteamID b) => a.m_SteamID != b.m_SteamID;
    }

    /// <summary>
    /// Steamworks.NET also gives AppId_t and PublishedFileId_t an Invalid value of zero, and
    /// CSteamID a Nil value; this stub defines none of them.
    /// </summary>
    public struct AppId_t : IEquatable<AppId_t>
    {
        public uint m_AppId;


        public AppId_t(uint value)
        {
            m_AppId = value;
        }

        public bool Equals(AppId_t other) => m_AppId == other.m_AppId;
        public override bool Equals(object obj) => obj is AppId_t other && Equals(other);
        public override int GetHashCode() => m_AppId.GetHashCode();
        public override string ToString() => m_AppId.ToString(System.Globalization.CultureInfo.InvariantCulture);
        public static bool operator ==(AppId_t a, AppId_t b) => a.m_AppId == b.m_AppId;
        public static bool operator !=(AppId_t a, AppId_t b) => a.m_AppId != b.m_AppId;
    }

    public struct HAuthTicket : IEquatable<HAuthTicket>
    {
        public uint m_HAuthTicket;

        public static readonly HAuthTicket Invalid = new HAuthTicket(0);

        public HAuthTicket(uint value)
        {
            m_HAuthTicket = value;
        }

        public bool Equals(HAuthTicket other) => m_HAuthTicket == other.m_HAuthTicket;
        public override bool Equals(object obj) => obj is HAuthTicket other && Equals(other);
        public override int GetHashCode() => m_HAuthTicket.GetHashCode();
        public override string ToString() => m_HAuthTicket.ToString(System.Globalization.CultureInfo.InvariantCulture);
        public static bool operator ==(HAuthTicket a, HAuthTicket b) => a.m_HAuthTicket == b.m_HAuthTicket;
        public static bool operator !=(HAuthTicket a, HAuthTicket b) => a.m_HAuthTicket != b.m_HAuthTicket;
    }

    public struct PublishedFileId_t : IEquatable<PublishedFileId_t>
    {
        public ulong m_PublishedFileId;


        public PublishedFileId_t(ulong value)
        {
            m_PublishedFileId = value;
        }

        public bool Equals(PublishedFileId_t other) => m_PublishedFileId == other.m_PublishedFileId;
        public override bool Equals(object obj) => obj is PublishedFileId_t other && Equals(other);
        public override int GetHashCode() => m_PublishedFileId.GetHashCode();
        public override string ToString() => m_PublishedFileId.ToString(System.Globalization.CultureInfo.InvariantCulture);
        public static bool operator ==(PublishedFileId_t a, PublishedFileId_t b) => a.m_PublishedFileId == b.m_PublishedFileId;
        public static bool operator !=(PublishedFileId_t a, PublishedFileId_t b) => a.m_PublishedFileId != b.m_PublishedFileId;
    }

    public struct UGCUpdateHandle_t : IEquatable<UGCUpdateHandle_t>
    {
        public ulong m_UGCUpdateHandle;

        public static readonly UGCUpdateHandle_t Invalid = new UGCUpdateHandle_t(ulong.MaxValue);

        public UGCUpdateHandle_t(ulong value)
        {
            m_UGCUpdateHandle = value;
        }

        public bool Equals(UGCUpdateHandle_t other) => m_UGCUpdateHandle == other.m_UGCUpdateHandle;
        public override bool Equals(object obj) => obj is UGCUpdateHandle_t other && Equals(other);
        public override int GetHashCode() => m_UGCUpdateHandle.GetHashCode();
        /// <summary>
        /// Unlike Steamworks.NET, there is no ToString override here or on the query, call and
        /// input handles, so formatting one yields the type name instead of the number.
        /// </summary>
        public static bool operator ==(UGCUpdateHandle_t a, UGCUpdateHandle_t b) => a.m_UGCUpdateHandle == b.m_UGCUpdateHandle;
        public static bool operator !=(UGCUpdateHandle_t a, UGCUpdateHandle_t b) => a.m_UGCUpdateHandle != b.m_UGCUpdateHandle;
    }

    public struct UGCQueryHandle_t : IEquatable<UGCQueryHandle_t>
    {
        public ulong m_UGCQueryHandle;

        public static readonly UGCQueryHandle_t Invalid = new UGCQueryHandle_t(ulong.MaxValue);

        public UGCQueryHandle_t(ulong value)
        {
            m_UGCQueryHandle = value;
        }

        public bool Equals(UGCQueryHandle_t other) => m_UGCQueryHandle == other.m_UGCQueryHandle;
        public override bool Equals(object obj) => obj is UGCQueryHandle_t other && Equals(other);
        public override int GetHashCode() => m_UGCQueryHandle.GetHashCode();
        public static bool operator ==(UGCQueryHandle_t a, UGCQueryHandle_t b) => a.m_UGCQueryHandle == b.m_UGCQueryHandle;
        public static bool operator !=(UGCQueryHandle_t a, UGCQueryHandle_t b) => a.m_UGCQueryHandle != b.m_UGCQueryHandle;
    }

    public struct SteamAPICall_t : IEquatable<SteamAPICall_t>
    {
        public ulong m_SteamAPICall;

        public static readonly SteamAPICall_t Invalid = new SteamAPICall_t(0);

        public SteamAPICall_t(ulong value)
        {
            m_SteamAPICall = value;
        }

        public bool Equals(SteamAPICall_t other) => m_SteamAPICall == other.m_SteamAPICall;
        public override bool Equals(object obj) => obj is SteamAPICall_t other && Equals(other);
        public override int GetHashCode() => m_SteamAPICall.GetHashCode();
        public static bool operator ==(SteamAPICall_t a, SteamAPICall_t b) => a.m_SteamAPICall == b.m_SteamAPICall;
        public static bool operator !=(SteamAPICall_t a, SteamAPICall_t b) => a.m_SteamAPICall != b.m_SteamAPICall;
    }

    public struct InputHandle_t : IEquatable<InputHandle_t>
    {
        public ulong m_InputHandle;

        public InputHandle_t(ulong value)
        {
            m_InputHandle = value;
        }

        public bool Equals(InputHandle_t other) => m_InputHandle == other.m_InputHandle;
        public override bool Equals(object obj) => obj is InputHandle_t other && Equals(other);
        public override int GetHashCode() => m_InputHandle.GetHashCode();
        public static bool operator ==(InputHandle_t a, InputHandle_t b) => a.m_InputHandle == b.m_InputHandle;
        public static bool operator !=(InputHandle_t a, InputHandle_t b) => a.m_InputHandle != b.m_InputHandle;
    }
}
