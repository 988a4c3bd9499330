/*
 * Holds a password and salt pair together with the encryption, authentication and verifier keys
 * derived from them, as public fields.
 */
using System.Security.Cryptography;
using Xceed.Compression;

namespace Xceed.Utils.Encryption
{
  internal class Rfc2898DeriveBytesRecord
  {
    public Rfc2898DeriveBytesRecord( byte[] password )
    {
      this.Password = password;
    }

    /// <summary>
    /// The salt is a zero-filled array whose length alone matters, not its content.
    /// </summary>
    public Rfc2898DeriveBytesRecord( byte[] password, int saltLength )
    {
      this.Password = password;
      this.Salt = new byte[ saltLength ];
    }

    public Rfc2898DeriveBytesRecord( byte[] password, byte[] salt )
    {
      this.Password = password;
      this.Salt = salt;
    }

    public byte[] Password;
    public byte[] Salt;
    public byte[] EncryptionKey;
    public byte[] AuthenticationKey;
    public byte[] VerifierKey;
  }
}
