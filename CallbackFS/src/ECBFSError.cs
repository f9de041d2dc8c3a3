namespace CallbackFS {
using System;
using System.Security;

/// <summary>
/// Represents CBFS-specific error.
/// </summary>
[Serializable()]
public class ECBFSError: System.ComponentModel.Win32Exception, IDisposable {
  /// <summary>
  /// Default used by the message-only constructor, which passes the same value to the base so both
  /// codes agree.
  /// </summary>
  internal int mErrorCode = 1359;

  internal static string errInvalidKey = "Not valid license key";
  internal static string errExpired = "Your license key is expired";
  internal static string errProductID = "License key is used with not proper product";
  internal static string errInvalidData = "License key missing some information";
  internal static string errNotInitialized = "Inititalization error. Invoke CallbackFileSystem::Initialize() method first";

  internal static string errStorageNotActive = "Storage is Not Active";
  internal static string errStorageIsActive = "Storage is Active";
  internal static string errInvalidMountingPointIndex = "Invalid Index Value for Mounting Point";
  internal static string errInvalidSectorSize = "Invalid sector size";
  internal static string errUnknown = "Unknown error";
    
  /// <summary>
  /// Creates a new ECBFSError exception.
  /// </summary>
  /// <param name="Message">Error message.</param>
  public ECBFSError(string Message, uint ErrorCode): base((int)ErrorCode, Message) {
    // The base class gets the raw cast code, but this field holds -1 for a zero code. ErrorCode
    // and DecodeException read this field, so they report -1 while NativeErrorCode from the base
    // stays 0.
    this.mErrorCode = (int)ErrorCode;
    if (ErrorCode == 0)
       this.mErrorCode = -1;
  }

  /// <summary>
  /// Creates a new ECBFSError exception without explanation
  /// </summary>
  public ECBFSError(string Message): base(1359, Message) {
  }

  /// <summary>
  /// Returns the error message string.
  /// </summary>
  public override string ToString() {
    // Only the message is returned, so the stack trace and type name are left out of the string.
    return this.Message;
  }

  /// <summary>
  /// Returns the Win32 native error code.
  /// </summary>   
  public int DecodeException() {
    return this.mErrorCode;
  }

  /// <summary>
  /// Returns the error code.
  /// </summary>   
  public override int ErrorCode {
     get {
       return mErrorCode;
     }
  } // ErrorCode


  // Some shortcuts to display  exact error:
  internal static string GetMessageFromErrorCode(uint ErrorCode) {
    // Return specific error messages first:
    switch (ErrorCode) {
      case 21: return errNotInitialized;
      case 7002: return errInvalidData;
      case 7049: return errProductID; 
      case 7055: return errInvalidKey;
      case 7056: return errExpired;
    }
    
    // No result: use .NET engine to try convert code into error description:
    return new System.ComponentModel.Win32Exception((int)ErrorCode).Message;
  }
  
  /// <summary>
  /// Holds no resources; overrides may release their own.
  /// </summary>
  protected virtual void Dispose(bool disposing) {
  } // Dispose

  public void Dispose() {
    Dispose(true);
    GC.SuppressFinalize(this);
  } // Dispose
  
} // ECBFSError
}
