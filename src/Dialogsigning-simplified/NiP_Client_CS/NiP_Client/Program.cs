using System;
using System.Linq;

namespace EvvaLix.NiP.Client
{
    class Program
    {
        /// <summary>
        /// Runs the dialog-signing job: login with a certificate, create a task, fill in and sign its active action, execute it, logout.
        /// </summary>
        /// <param name="args">server url, certificate hash, task type id, object id, then fieldId=value pairs</param>
        /// <returns>0 when the task was executed, 1 on wrong usage</returns>
        static int Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.WriteLine("Usage: NiP_Client <server url> <certificate hash> <task type id> <object id> [fieldId=value ...]");
                return 1;
            }

            var client = new Client(args[1], args[0], false);
            Console.WriteLine(client.GetVersion());
            client.Login();
            var task = client.CreateTask(args[2], args[3]);
            var pairs = args.Skip(4).Select(arg => arg.Split(new[] { '=' }, 2)).Select(pair => Tuple.Create(pair[0], pair.Length > 1 ? pair[1] : "")).ToArray();
            task = client.FillInActions(task, pairs);
            Console.WriteLine(client.ExecuteTask(task));
            client.Logout();
            return 0;
        }
    }
}
