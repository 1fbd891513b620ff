/*
 * Checks two of the client's string jobs without any server. The first is reading a search reply's
 * task list in both list forms. The second is filling in the active action of a task from
 * name=value pairs, including the errors for a field or an option that action does not have.
 */
using System;
using System.Linq;
using Xunit;

namespace EvvaLix.NiP.Client.Tests
{
    public class ClientTests
    {
        /// <summary>
        /// No certificate hash and no server url are given, since these tests only hand the client
        /// strings and start no server.
        /// </summary>
        private readonly Client _client = new Client(null, null, false);

        [Fact]
        public void ParseSearchListResponseReadsBothListFormsAndNothingForResultCounterZero()
        {
            var objForm = "<ResultCounter>2</ResultCounter><TaskList><TaskListObj><Id>1</Id></TaskListObj><TaskListObj><Id>2</Id></TaskListObj></TaskList>";
            // These are the same two tasks as one TaskList element per item, the form a JSON reply
            // takes, with no TaskListObj wrappers.
            var arrayForm = "<ResultCounter>2</ResultCounter><TaskList><Id>1</Id></TaskList><TaskList><Id>2</Id></TaskList>";

            Assert.Equal(new[] { "1", "2" }, _client.ParseSearchListResponse(objForm, "Task").Select(item => item["Id"]));
            Assert.Equal(new[] { "1", "2" }, _client.ParseSearchListResponse(arrayForm, "Task").Select(item => item["Id"]));
            Assert.Empty(_client.ParseSearchListResponse("<ResultCounter>0</ResultCounter>", "Task"));
        }

        [Fact]
        public void FillInActionsSkipsAnEmptyMultiSelectOptionAndRejectsAFieldOrASelectOptionTheActiveActionLacks()
        {
            var task = "<Task><Id>7</Id><ActionList><ActionObj><Id>1</Id><State><Id>1</Id></State><InputFieldList>" +
                       "<InputFieldObj><Id>colour</Id><Type>select</Type><Value /><ValueList><ValueObj><Id>red</Id><Name>Red</Name></ValueObj></ValueList></InputFieldObj>" +
                       "<InputFieldObj><Id>days</Id><Type>selectmultiple</Type><Value /><ValueList><ValueObj><Id>mon</Id><Name>Monday</Name></ValueObj></ValueList></InputFieldObj>" +
                       "</InputFieldList></ActionObj></ActionList></Task>";

            Assert.Contains("<Value>red</Value>", _client.FillInActions(task, new[] { Tuple.Create("colour", "Red") }));
            // The trailing bar leaves an empty option, which is expected to be skipped, so only
            // Monday's id mon is stored.
            Assert.Contains("<Value>mon</Value>", _client.FillInActions(task, new[] { Tuple.Create("days", "Monday|") }));
            Assert.Throws<ArgumentException>(() => _client.FillInActions(task, new[] { Tuple.Create("size", "L") }));
            Assert.Throws<ArgumentException>(() => _client.FillInActions(task, new[] { Tuple.Create("colour", "Green") }));
        }
    }
}
