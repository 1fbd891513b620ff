using System;
using System.IO;
using System.Linq;
using EvvaLix.NiP.Stub;
using Xunit;

namespace EvvaLix.NiP.Client.Tests
{
    /// <summary>
    /// The client's task jobs against the NiP server stand-in.
    /// </summary>
    public class TaskTests
    {
        /// <summary>
        /// ResultCounter counts every open task of the object type before paging, so a limit of one
        /// is enough to read the count.
        /// </summary>
        private static String OpenTasks(Client client, String objectType)
        {
            return Utility.NaiveParseXmlTag(client.Search("Task", objectType, "1", "0"), "ResultCounter", false);
        }

        [Theory]
        [InlineData(NiPServer.DefaultMode)]
        [InlineData("AES|256|CBC|SHA1-HMAC|NONE|XML")]
        public void DialogSigningExecutesBothActionsAndLeavesTheCallbackValueOnce(String mode)
        {
            using var server = StandInTests.Start(mode);
            var client = StandInTests.LoggedIn(server);
            var task = client.CreateTask("1", "1");
            var taskId = Utility.GetTaskIdFromTask(task);

            Assert.Equal(new[] { "comment", "colour", "days", "NewPassword" }, client.GetInputFieldsFromTask(task).Select(field => field["Id"]));
            // Colour is given by option name and stored by id. Days mixes a name and an id, and
            // both end up as the ids mon and tue.
            task = client.ExecuteTask(client.FillInActions(task, new[] { Tuple.Create("comment", "Approved"), Tuple.Create("colour", "Red"), Tuple.Create("days", "Monday|tue") }));
            // Executing the first action makes the second one active, so this round fills in only
            // NewPassword and finishes the task.
            task = client.ExecuteTask(client.FillInActions(task, new[] { Tuple.Create("NewPassword", "s3cret") }));

            Assert.Contains("<State>Finished</State>", task);
            Assert.Equal("comment=Approved|colour=red|days=mon,tue|NewPassword=s3cret", client.GetData("Task", taskId));
            Assert.Equal("", client.GetData("Task", taskId));
        }

        [Fact]
        public void ATaskWhoseActionRequiresNoSignatureExecutesUnsigned()
        {
            using var server = StandInTests.Start();
            var client = StandInTests.LoggedIn(server);

            // Type 2's action needs no signature, so the task is executed without FillInActions
            // and is expected to finish.
            Assert.Contains("<State>Finished</State>", client.ExecuteTask(client.CreateTask("2", "T1")));
        }

        [Fact]
        public void CreateTaskOfAnUnknownTypeThrows()
        {
            using var server = StandInTests.Start();
            var client = StandInTests.LoggedIn(server);

            Assert.Throws<Exception>(() => client.CreateTask("99", "1"));
        }

        [Fact]
        public void SearchCountsTheOpenTasksOfAnObjectTypeAndPagesThem()
        {
            using var server = StandInTests.Start();
            var client = StandInTests.LoggedIn(server);
            client.CreateTask("1", "1");
            client.CreateTask("1", "2");
            client.CreateTask("2", "T1");

            var all = client.Search("Task", "USER", "10", "0");

            Assert.Equal("2", Utility.NaiveParseXmlTag(all, "ResultCounter", false));
            Assert.Equal(new[] { "1", "2" }, client.ParseSearchListResponse(all, "Task").Select(item => item["Id"]));
            // Offset 1 with limit 1 skips the first open USER task and returns only the second.
            Assert.Equal("2", Assert.Single(client.ParseSearchListResponse(client.Search("Task", "USER", "1", "1"), "Task"))["Id"]);
        }

        [Fact]
        public void CancellingTakesTasksOutOfSearchAndOutOfTheirObject()
        {
            using var server = StandInTests.Start();
            var client = StandInTests.LoggedIn(server);
            var first = Utility.GetTaskIdFromTask(client.CreateTask("1", "1"));
            client.CreateTask("1", "1");
            client.CreateTask("1", "2");
            client.CreateTask("2", "T1");

            client.CancelTask(first);
            Assert.Equal("2", OpenTasks(client, "USER"));

            client.CancelAllTasksOnObjectWithId("1");
            Assert.DoesNotContain("TaskList", client.GetObject("USER", "1"));
            Assert.Equal("1", OpenTasks(client, "USER"));

            client.CancelAllMyTasks();
            Assert.All(new[] { "USER", "TOKEN" }, type => Assert.Equal("0", OpenTasks(client, type)));
        }

        [Fact]
        public void GetObjectGetTaskAndGetListReadTheServersTasksObjectsAndLists()
        {
            using var server = StandInTests.Start();
            var client = StandInTests.LoggedIn(server);
            var taskId = Utility.GetTaskIdFromTask(client.CreateTask("1", "1"));

            Assert.Equal(taskId, Utility.GetTaskIdFromTask(client.GetObject("Task", taskId)));
            Assert.Equal(new[] { taskId }, client.ParseSearchListResponse(client.GetObject("USER", "1"), "Task").Select(item => item["Id"]));
            // An unknown object is expected to come back as an empty string, not an exception.
            Assert.Equal("", client.GetObject("USER", "99"));
            // GetTask's reply needs ParseTaskElem before its task id can be read.
            Assert.Equal(taskId, Utility.GetTaskIdFromTask(Utility.ParseTaskElem(client.GetTask(taskId))));
            Assert.Equal(new[] { "1", "2" }, client.ParseSearchListResponse(client.GetList("OrganizationList"), "Organization").Select(item => item["Id"]));
        }

        [Fact]
        public void TheProgramExecutesASignedTaskAgainstTheStandIn()
        {
            using var server = StandInTests.Start();
            var output = new StringWriter();
            var console = Console.Out;
            // Console output is captured to see the executed task, and it is restored in the
            // finally block so later tests write to the real console again.
            Console.SetOut(output);
            try
            {
                var args = new[] { server.Url, server.Hash("user1"), "1", "1", "comment=Approved", "colour=Blue", "days=Monday|Wednesday" };
                // Runs the client's Main through the assembly entry point with the url, hash, task
                // type, object id and field pairs.
                Assert.Equal(0, typeof(Client).Assembly.EntryPoint.Invoke(null, new object[] { args }));
            }
            finally
            {
                Console.SetOut(console);
            }

            // Main executes only the first action, and the days given by names come back as their
            // option ids.
            Assert.Contains("<Value>mon,wed</Value>", output.ToString());
        }
    }
}
