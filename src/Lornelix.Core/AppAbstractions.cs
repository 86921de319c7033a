/*
 * Shared enums for source and stream format, plus a contract for protecting secrets.
 */
namespace Lornelix.Core;

public enum SourceKind { Xtream, Playlist }
public enum StreamFormat { Automatic, MpegTs, Hls }

public interface ISecretProtector
{
    byte[] Protect(string plain);
    string Unprotect(byte[] data);
}
