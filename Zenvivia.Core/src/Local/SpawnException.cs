/*
 * Message-only exception caught around spawner.Spawn in CommandRunner.RunAsync, which rewraps its
 * message as an internal ActionException.
 */
namespace Zenvivia.Core.Local;

internal sealed class SpawnException : Exception
{
    public SpawnException(string message) : base(message)
    {
    }
}
