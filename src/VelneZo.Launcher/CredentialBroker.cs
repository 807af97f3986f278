/*
 * Serves game tickets over a per-launch named pipe open only to the current user, so a connecting
 * process gets a ticket without seeing the access token. The constructor picks a random pipe name
 * and starts a background loop. Each pass accepts one client, reads a one-byte command, calls the
 * API and writes back a reply that starts with a status byte. Dispose stops the loop.
 */
using System.IO;
using System.IO.Pipes;
using System.Text;

namespace VelneZo.Launcher;

// One short-lived channel for one launch. The connecting client never receives the access token;
// it receives only the issued game ticket.
internal sealed class CredentialBroker : IDisposable
{
    private readonly RebornApiClient api;
    private readonly string accessToken;
    private readonly CancellationTokenSource cancellation = new();
    private readonly Task worker;
    private int disposed;

    public CredentialBroker(RebornApiClient api, string accessToken)
    {
        this.api = api;
        this.accessToken = accessToken;
        // The "N" GUID format gives 32 hex digits without dashes, so each broker gets its own pipe
        // name.
        PipeName = "bnl-reborn-auth-" + Guid.NewGuid().ToString("N");
        // The worker starts at once, so the fields above must be set before this line.
        worker = Task.Run(RunAsync);
    }

    public string PipeName { get; }

    private async Task RunAsync()
    {
        while (!cancellation.IsCancellationRequested)
        {
            try
            {
                // There is a single instance, made anew on each pass, so clients are served one
                // after another.
                await using var pipe = new NamedPipeServerStream(
                    PipeName,
                    PipeDirection.InOut,
                    maxNumberOfServerInstances: 1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await pipe.WaitForConnectionAsync(cancellation.Token);

                using var request = CancellationTokenSource.CreateLinkedTokenSource(cancellation.Token);
                // The 8-second limit covers the command read and the ticket call, but not writing
                // the reply.
                request.CancelAfter(TimeSpan.FromSeconds(8));
                var command = new byte[1];
                if (await pipe.ReadAsync(command, request.Token) == 0) continue;

                using var reply = new MemoryStream();
                using var writer = new BinaryWriter(reply, Encoding.UTF8, leaveOpen: true);
                try
                {
                    if (command[0] != 1) throw new InvalidDataException("Unsupported authentication request.");
                    var ticket = await api.IssueGameTicketAsync(accessToken, request.Token);
                    // Success reply: status 0, then the ticket, Steam ID and display name as
                    // written by BinaryWriter.
                    writer.Write((byte)0);
                    writer.Write(ticket.Ticket);
                    writer.Write(ticket.SteamId);
                    writer.Write(ticket.DisplayName);
                }
                catch (Exception error) when (!cancellation.IsCancellationRequested)
                {
                    // Drops any partly written success bytes so the reply starts with status 1.
                    reply.SetLength(0);
                    writer.Write((byte)1);
                    writer.Write(error is UnauthorizedAccessException or InvalidDataException
                        ? error.Message
                        : "The authentication service is unavailable. Check your connection and try again.");
                }
                writer.Flush();
                reply.Position = 0;
                await reply.CopyToAsync(pipe, cancellation.Token);
                await pipe.FlushAsync(cancellation.Token);
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
                // Only cancellation from Dispose ends the loop. Read timeouts and pipe IO errors
                // are swallowed, and the loop waits again.
                break;
            }
            catch (OperationCanceledException) { }
            catch (IOException) { }
        }
    }

    public void Dispose()
    {
        // Repeated or concurrent calls do nothing after the first.
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        cancellation.Cancel();
        // The source is disposed only after the worker ends, because the loop still reads its
        // token.
        _ = worker.ContinueWith(_ => cancellation.Dispose(), TaskScheduler.Default);
    }
}
