/*
 * Fallbacks for two platform services that need no system calls. WindowsPermissions reports every
 * permission as granted, for both status checks and requests, without prompting. NoTextRecognition
 * returns an empty result for every image.
 */
namespace Zenvivia.Core.Screen;

using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

public sealed class WindowsPermissions : IPermissionSystem
{
    public Task<PermissionStatus> StatusAsync(SystemPermission permission, CancellationToken cancellation = default) => Task.FromResult(PermissionStatus.Granted);
    public Task<PermissionStatus> RequestAsync(SystemPermission permission, CancellationToken cancellation = default) => Task.FromResult(PermissionStatus.Granted);
}

public sealed class NoTextRecognition : ITextRecognitionSystem
{
    public Task<IReadOnlyList<RecognizedText>> RecognizeAsync(
        ScreenImage image,
        CancellationToken cancellation = default) =>
        Task.FromResult<IReadOnlyList<RecognizedText>>(System.Array.Empty<RecognizedText>());
}
