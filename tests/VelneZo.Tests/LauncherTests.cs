using System.Diagnostics;
using System.IO.Pipes;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using VelneZo.Launcher;
using VelneZo.Update;

namespace VelneZo.Tests;

public sealed class LauncherTests
{
    /// <summary>Answers the API's requests as the BNL Reborn API would.</summary>
    private sealed class ApiHandler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => Task.FromResult(answer(request));
    }

    private static async Task<BinaryReader> RequestTicketAsync(CredentialBroker broker)
    {
        var pipe = new NamedPipeClientStream(".", broker.PipeName, PipeDirection.InOut, PipeOptions.CurrentUserOnly);
        await pipe.ConnectAsync(5000);
        pipe.WriteByte(1);
        await pipe.FlushAsync();
        return new BinaryReader(pipe, Encoding.UTF8);
    }

    [Fact]
    public async Task TheGameReceivesItsTicketOrThePlayersMessageOverThePipe()
    {
        var api = new RebornApiClient(new HttpClient(new ApiHandler(request =>
            request.Headers.Authorization?.Parameter == "good-token"
                ? new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = new StringContent("""{"ticket":"T-1","steam_id":76561197960287930,"display_name":"Player One"}""")
                }
                : new HttpResponseMessage(HttpStatusCode.Unauthorized))));

        using (var broker = new CredentialBroker(api, "good-token"))
        using (var reply = await RequestTicketAsync(broker))
        {
            Assert.Equal(0, reply.ReadByte());
            Assert.Equal("T-1", reply.ReadString());
            Assert.Equal(76561197960287930UL, reply.ReadUInt64());
            Assert.Equal("Player One", reply.ReadString());
        }
        using (var broker = new CredentialBroker(api, "expired-token"))
        using (var reply = await RequestTicketAsync(broker))
        {
            Assert.Equal(1, reply.ReadByte());
            Assert.Contains("sign-in was refused", reply.ReadString());
        }
    }

    [Fact]
    public async Task TheSelfUpdateHandoffReplacesTheTargetOnlyWithTheVerifiedFile()
    {
        var folder = Directory.CreateTempSubdirectory("velnezo-launcher-").FullName;
        try
        {
            var target = Path.Combine(folder, "VelneZoLauncher");
            var staged = Path.Combine(folder, "staged");
            var mark = Path.Combine(folder, "started");
            File.WriteAllText(target, "old launcher");
            File.WriteAllText(staged, $"#!/bin/sh\necho started > '{mark}'\n");
            var hash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(staged)));
            using var finished = Process.Start("true");
            finished.WaitForExit();
            string[] Handoff(string sha256) =>
                ["--reborn-apply-launcher-update", "--pid", finished.Id.ToString(), "--source", staged, "--target", target, "--sha256", sha256];

            await Assert.ThrowsAsync<CryptographicException>(() => LauncherSelfUpdater.TryHandleAsync(Handoff(new string('0', 64))));
            Assert.Equal("old launcher", File.ReadAllText(target));

            Assert.Equal(0, await LauncherSelfUpdater.TryHandleAsync(Handoff(hash)));
            Assert.Equal("old launcher", File.ReadAllText(target + ".previous"));
            Assert.StartsWith("#!/bin/sh", File.ReadAllText(target));
            for (var wait = 0; wait < 100 && !File.Exists(mark); wait++) await Task.Delay(100);
            Assert.True(File.Exists(mark));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
