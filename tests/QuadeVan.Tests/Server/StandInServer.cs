using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CawServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using QuadeVan.Access;
using QuadeVan.Context;
using Xunit;

namespace QuadeVan.Tests.Server
{
    /// <summary>
    /// The tests of this folder share CawContext, so they run one at a time and apart from the rest.
    /// </summary>
    [CollectionDefinition("CawServer", DisableParallelization = true)]
    public class CawServerCollection
    {
    }

    /// <summary>
    /// Starts the CAW server stand-in in this process on 127.0.0.1 with an ephemeral port (HTTPS,
    /// with the certificate the machine trusts) and points CawContext at it, as the server setting does.
    /// </summary>
    public sealed class StandInServer : IDisposable
    {
        public const string CommSerial = "C0A0B0C0D";

        public WebApplication App { get; private set; }

        public State State { get; private set; }

        public StandInServer()
        {
            App = CawServerApp.Create(new[] { "--urls", "https://127.0.0.1:0" });
            App.StartAsync().GetAwaiter().GetResult();
            State = App.Services.GetRequiredService<State>();
            CawContext.ServerUrl = "127.0.0.1:" + new Uri(App.Urls.First()).Port;
            CawContext.CommSerial = CommSerial;
            CawContext.AccountName = "acme";
            CawContext.AccountGuid = "";
            CawContext.Token = "";
            CawContext.Session = "";
        }

        public static CancellationToken None
        {
            get { return CancellationToken.None; }
        }

        /// <summary>
        /// Gives the communicator an issued token on the server and connects it: status, then
        /// authenticate with the nonce.
        /// </summary>
        public async Task Connect()
        {
            State.Communicators.Add(new Communicator { Account = "acme", CommSerial = CommSerial, Token = "T0K3N", Finished = true });
            CawContext.Token = "T0K3N";
            SyncResponse status = await new SyncAccess().GetStatus(None);
            UpdateResponse auth = await new UpdateAccess().Authenticate(None, status.Nonce);
            Assert.Equal("CONNECTED", auth.Action);
        }

        /// <summary>
        /// The seed's device of this kind, given the serial of the device on the encoder stand-in.
        /// </summary>
        public string Seed(string kind, string serial)
        {
            State.Devices.Find(d => d.Kind == kind).Serial = serial;
            return serial;
        }

        public void Dispose()
        {
            App.StopAsync().GetAwaiter().GetResult();
            ((IDisposable)App).Dispose();
        }
    }
}
