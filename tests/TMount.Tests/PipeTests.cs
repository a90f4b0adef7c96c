using System.Threading;
using ASCOM.TMount;
using PipeMethodCalls;
using PipeMethodCalls.NetJson;
using Xunit;

namespace TMount.Tests
{
    /// <summary>
    /// The pipe as App wires it, under a name of its own: what Mount relies on when the server
    /// side goes away.
    /// </summary>
    public class PipeTests
    {
        [Fact]
        public void ClosingTheServerSideLeavesTheClientNotConnected()
        {
            TestApp.Start();
            string name = "tmount-test-" + System.Guid.NewGuid();
            var server = new PipeServer<IMount>(new NetJsonPipeSerializer(), name, () => TestApp.Impl);
            var accepted = server.WaitForConnectionAsync();
            using (var client = new PipeClient<IMount>(new NetJsonPipeSerializer(), name))
            {
                client.ConnectAsync(new CancellationTokenSource(5000).Token).Wait();
                accepted.Wait(5000);
                Assert.Equal(PipeState.Connected, client.State);
                Assert.Equal(TestApp.Impl.GetSiteElevation(), client.InvokeAsync<IMount, double>(im => im.GetSiteElevation()).Result);

                server.Dispose();
                Assert.True(client.WaitForRemotePipeCloseAsync().Wait(5000));
                Assert.NotEqual(PipeState.Connected, client.State);
            }
        }
    }
}
