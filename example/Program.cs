/*
 * Runs a console session against BusinessLogic. It subscribes a printer to each event, starts the
 * library, then acts on the arguments. A single "logout" signs out. Two arguments sign in as email
 * and password, but only when Start found no valid login. If signed in afterwards, it refreshes
 * the public address once and prints it, then keeps the library running until Enter, when Stop is
 * called.
 */
using IxveVo.Shared;
using System;
using System.Net;
using System.Threading.Tasks;

namespace IxveVo.Example
{
    /// <summary>
    /// Starts the library and prints each event it raises. Arguments: "logout", or EMAIL PASSWORD to
    /// sign in when no stored login is valid.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            // Main is synchronous, so Wait blocks until Run finishes; an exception from Run comes
            // out here wrapped in an AggregateException.
            Run(args).Wait();
        }

        async private static Task Run(string[] args)
        {
            var logic = new BusinessLogic();
            // Handlers are attached before Start so that events raised while Start checks the
            // stored login are printed too.
            logic.LoginPrompt += (s, e) => Console.WriteLine("Login prompt: please sign in");
            logic.LoginStatusChanged += (s, loggedIn) => Console.WriteLine("Login status changed: " + (loggedIn ? "signed in" : "signed out"));
            logic.ErrorOccured += (s, message) => Console.WriteLine("Error: " + message);
            // Local may be null; an empty array is joined instead, so nothing is printed after
            // "local".
            logic.AddressChanged += (s, addr) => Console.WriteLine("Address changed: remote " + addr.Remote + ", local " + string.Join<IPAddress>(", ", addr.Local ?? new IPAddress[0]) + ", remote changed: " + addr.RemoteChanged);
            logic.NetworkAdded += (s, nw) => Console.WriteLine("Network added: " + nw.Id + " " + nw.NetworkName + " (" + nw.IP + ")");
            logic.NetworkUpdated += (s, nw) => Console.WriteLine("Network updated: " + nw.Id + " " + nw.NetworkName + " (" + nw.IP + ")");
            logic.NetworkRemoved += (s, id) => Console.WriteLine("Network removed: " + id);
            logic.NetworkChanged += (s, nw) => Console.WriteLine("Active network: " + nw.Id + " " + nw.NetworkName + " (" + nw.IP + ")");

            await logic.Start();

            if (args.Length == 1 && args[0] == "logout")
            {
                logic.Logout();
            }
            else if (args.Length == 2 && !logic.IsLoggedIn)
            {
                bool loggedIn = await logic.Login(args[0], args[1]);
                Console.WriteLine(loggedIn ? "Login succeeded" : "Login failed");
            }

            if (logic.IsLoggedIn)
            {
                var addr = await logic.RefreshAddress();
                Console.WriteLine("Address: " + addr.Remote);
            }

            Console.WriteLine("Refreshing every ten minutes; press Enter to stop");
            Console.ReadLine();
            logic.Stop();
        }
    }
}
