using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;

namespace MideTia.Updates.Servico;

/// <summary>
/// The desktop application's side of the pipe conversation with the service.
/// </summary>
/// <remarks>
/// Every call here first proves the other endpoint really is our service — <see
/// cref="Win32Service.IsCorrectServiceAt"/> — and that is not optional. <c>CreateFile</c>
/// on the pipe name connects to whichever process happens to be listening, so without the
/// check a hostile process that grabbed the name could be handed the update request, get
/// the signed release, or answer the prompt itself.
/// </remarks>
internal static class ServiceClient
{
    /// <summary>Asks the service a question that changes nothing: its last result or its install in progress.</summary>
    /// <param name="question">The request name, <c>resultado</c> or <c>estado</c>.</param>
    /// <param name="ct">Cancels the wait for the service to reply.</param>
    /// <returns>
    /// The service's <see cref="ServiceResponse"/>, or <see langword="null"/> when the
    /// service could not be reached, was not verified, or did not answer in time.
    /// </returns>
    public static async Task<ServiceResponse?> AskAsync(string question, CancellationToken ct = default)
    {
        // Null here covers both an unverified endpoint and the stream it already disposed. Nothing
        // has been sent yet.
        using var stream = await ConnectAsync(ct).ConfigureAwait(false);
        if (stream is null)
        {
            return null;
        }

        // This is linked to the caller's token, so either the caller or the ten-second limit can
        // end the exchange.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);

        // The whole exchange, question and answer, is bounded so that a silent service
        // cannot keep the caller waiting indefinitely.
        deadline.CancelAfter(TimeSpan.FromSeconds(10));

        try
        {
            var request = ServiceProtocol.Line(new ServiceRequest(question),
                UpdatesJson.Default.ServiceRequest);
            // The newline ends the request line, because the reply is read back line by line.
            await stream.WriteAsync(System.Text.Encoding.UTF8.GetBytes(request + '\n'),
                deadline.Token).ConfigureAwait(false);

            return ServiceProtocol.Read(
                await ServiceRequestHandler.ReadLineAsync(stream, deadline.Token).ConfigureAwait(false),
                UpdatesJson.Default.ServiceResponse);
        }
        catch (Exception e) when (e is IOException or OperationCanceledException or
                                      UnauthorizedAccessException)
        {
            // A service that vanishes or goes silent mid-conversation is the same as one
            // that was never there: the caller asks again, by itself.
            return null;
        }
    }

    /// <summary>How long the service is given to handle an install request.</summary>
    private static readonly TimeSpan AnswerTimeout = TimeSpan.FromMinutes(3);

    /// <summary>Hands over a verified release and asks the service to install it.</summary>
    /// <param name="signed">The release to install; carried with its signature intact.</param>
    /// <param name="channel">The release channel being followed, recorded by the service.</param>
    /// <param name="installer">The downloaded installer file to send to the service.</param>
    /// <param name="ct">Cancels the exchange.</param>
    /// <remarks>
    /// The request goes out first; once the service accepts it, the installer follows on
    /// the same connection and the service's final answer is read back.
    /// </remarks>
    /// <returns>
    /// The service's response, or <see langword="null"/> when it could not be reached or
    /// the exchange failed.
    /// </returns>
    public static async Task<ServiceResponse?> InstallAsync(
        SignedRelease signed, string channel, string installer, CancellationToken ct = default)
    {
        // Unlike AskAsync, this exchange moves a whole installer, so it gets a three-minute budget
        // instead of ten seconds.
        using var stream = await ConnectAsync(ct).ConfigureAwait(false);
        if (stream is null)
        {
            return null;
        }

        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(AnswerTimeout);

        try
        {
            // Entry and Signature travel together unchanged, so the service can check the
            // signature against exactly the entry it receives.
            var request = new ServiceRequest("instalar", signed.Entry, signed.Signature, channel);
            await stream.WriteAsync(System.Text.Encoding.UTF8.GetBytes(
                ServiceProtocol.Line(request, UpdatesJson.Default.ServiceRequest) + '\n'),
                deadline.Token).ConfigureAwait(false);

            // The service answers the request before it accepts the installer.
            var response = ServiceProtocol.Read(
                await ServiceRequestHandler.ReadLineAsync(stream, deadline.Token).ConfigureAwait(false),
                UpdatesJson.Default.ServiceResponse);
            // A refusal or an unreadable reply ends the exchange before the installer is opened,
            // so a rejected request never sends the file.
            if (response is null || !response.Ok)
            {
                return response;
            }

            // With the request accepted, the installer follows on the same connection.
            var file = new FileStream(installer, FileMode.Open, FileAccess.Read,
                FileShare.Read, bufferSize: 81920, FileOptions.Asynchronous);
            await using (file.ConfigureAwait(false))
            {
                // The installer bytes follow the request line on the same stream. The service must
                // read exactly one line first; anything it reads ahead would swallow the start of
                // the file.
                await file.CopyToAsync(stream, deadline.Token).ConfigureAwait(false);
            }
            // The final answer is only awaited after a flush, so no installer bytes are still held
            // in a buffer while both sides wait.
            await stream.FlushAsync(deadline.Token).ConfigureAwait(false);

            // The same token covers the request, the copy and this read. Three minutes is the
            // limit for the whole exchange, not for each step.
            return ServiceProtocol.Read(
                await ServiceRequestHandler.ReadLineAsync(stream, deadline.Token).ConfigureAwait(false),
                UpdatesJson.Default.ServiceResponse);
        }
        catch (Exception e) when (e is IOException or OperationCanceledException or
                                      UnauthorizedAccessException)
        {
            // A failure while copying the installer returns null just like an unreachable service.
            // The caller cannot tell how far the service got.
            return null;
        }
    }

    /// <summary>How long a client waits for the service's pipe.</summary>
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(5);

    /// <summary>Opens the pipe and proves the service is the one answering.</summary>
    /// <param name="ct">Cancels the wait for a connection.</param>
    /// <returns>
    /// The open stream, or <see langword="null"/> — with the stream already disposed — when
    /// nothing trustworthy is listening at the name.
    /// </returns>
    private static async Task<Stream?> ConnectAsync(CancellationToken ct)
    {
        var pipe = new NamedPipeClientStream(
            serverName: ".",
            pipeName: Constants.PipeName,
            direction: PipeDirection.InOut,
            options: PipeOptions.Asynchronous,
            // Explicit Impersonation rather than relying on the default, so the service can
            // establish who is asking.
            impersonationLevel: TokenImpersonationLevel.Impersonation);

        // A pipe that nobody is listening on is given up after ConnectTimeout, as an unreachable
        // service.
        try
        {
            await pipe.ConnectAsync(ConnectTimeout, ct).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            await pipe.DisposeAsync().ConfigureAwait(false);
            return null;
        }

        // Connected to, never authenticated to: anything can sit at the name we just
        // reached. Confirm it is SYSTEM's service with the path registered at build time
        // before sending it so much as a request.
        if (!Win32Service.IsCorrectServiceAt(Constants.ServiceName, pipe.SafePipeHandle))
        {
            // The handle is disposed before returning so that an unverified endpoint never keeps a
            // live connection.
            await pipe.DisposeAsync().ConfigureAwait(false);
            return null;
        }

        return pipe;
    }

    /// <summary>Whether SYSTEM's service is deployed, and whether it is running.</summary>
    /// <returns>
    /// <c>null</c> when no such service is registered at all; otherwise whether it is
    /// installed and whether it is running, independently.
    /// </returns>
    public static (bool Installed, bool Running)? ServiceState() =>
        Win32Service.ServiceState(Constants.ServiceName);
}
