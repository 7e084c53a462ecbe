/*
 * Confirms that a file carries a valid Authenticode signature from Microsoft Corporation, in two
 * steps. First, WinVerifyTrust checks the signature and its certificate chain, using a FileInfo
 * and a TrustData built in unmanaged memory. Only when that call returns zero is the signer's
 * certificate read, and its simple name compared with "Microsoft Corporation".
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

/// <summary>
/// Checks that a downloaded file carries a valid Authenticode signature by Microsoft Corporation.
/// </summary>
internal static class MicrosoftSignature
{
  /// <summary>
  /// Sequential layout keeps the native field order; each Size field is filled from Marshal.SizeOf
  /// so the callee sees the full struct size.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  private struct FileInfo
  {
    public int Size;
    public IntPtr Path;
    public IntPtr File;
    public IntPtr KnownSubject;
  }
  [StructLayout(LayoutKind.Sequential)]
  private struct TrustData
  {
    public int Size;
    public IntPtr PolicyCallbackData;
    public IntPtr ClientData;
    public int UIChoice;
    public int RevocationChecks;
    public int UnionChoice;
    public IntPtr FileInfo;
    public int StateAction;
    public IntPtr StateData;
    public IntPtr UrlReference;
    public int ProviderFlags;
    public int UIContext;
    public IntPtr SignatureSettings;
  }
  [DllImport("wintrust.dll", CharSet = CharSet.Unicode)] private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref TrustData data);
  // WINTRUST_ACTION_GENERIC_VERIFY_V2.
  private static readonly Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
  public static bool IsValid(string path)
  {
    // TrustData holds only pointers, so the path and FileInfo are copied to unmanaged blocks that
    // the finally below frees.
    IntPtr name = Marshal.StringToHGlobalUni(path);
    IntPtr file = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(FileInfo)));
    try
    {
      Marshal.StructureToPtr(new FileInfo { Size = Marshal.SizeOf(typeof(FileInfo)), Path = name }, file, false);
      // No UI (2), revocation checked for the whole chain (1 and the 0x40 provider flag), a file
      // subject (1), and no state kept between calls.
      TrustData data = new TrustData { Size = Marshal.SizeOf(typeof(TrustData)), UIChoice = 2, RevocationChecks = 1, UnionChoice = 1, FileInfo = file, ProviderFlags = 0x40 };
      // A static readonly field cannot be passed by ref, so the action is copied to a local first.
      Guid action = GenericVerifyV2;
      // Any nonzero result counts as failure; returning here still runs the finally.
      if (WinVerifyTrust(new IntPtr(-1), ref action, ref data) != 0) { return false; }
    }
    finally
    {
      Marshal.FreeHGlobal(file);
      Marshal.FreeHGlobal(name);
    }
    // The name comparison is ordinal and case-sensitive.
    using (X509Certificate2 signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(path)))
    {
      return signer.GetNameInfo(X509NameType.SimpleName, false) == "Microsoft Corporation";
    }
  }
}
