using System.IO;
using System.Linq;
using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;
using Reason.rsEngine;
using Reason.rsUtils;
using Xunit;

namespace Tests
{
    [Collection("engine")]
    public class UpdaterTests
    {
        private const string Key = @"HKEY_CURRENT_USER\Software\ClientLibraryTests";
        private const string TaskName = "ClientLibraryTests Updater";
        private static readonly string[] TaskNames = { TaskName, TaskName + " 0", TaskName + " 1" };
        private static readonly string Application = Path.Combine(Manager.CurrentDirectory, "Tests.dll");
        private static readonly string UpdaterPath = Path.Combine(Manager.CurrentDirectory, Constants.UPDATER_EXECUTABLE_PATH);

        public UpdaterTests()
        {
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\ClientLibraryTests", false);
            var tasks = new TaskService();
            foreach (var name in TaskNames.Where(name => tasks.GetTask(name) != null))
            {
                tasks.RootFolder.DeleteTask(name, true);
            }
        }

        private static void SetFlags(params int[] flags)
        {
            Settings.setSetting(FeatureFlags.SettingName, flags.Aggregate(0L, (mask, n) => mask | 1L << n));
        }

        private static void Register()
        {
            Updater.registerUpdater(Application, UpdaterPath, TaskName, "Updates", "Tests", Key, "http://127.0.0.1:1/updates", "/silent");
        }

        private static Task[] Tasks()
        {
            return TaskNames.Select(new TaskService().GetTask).ToArray();
        }

        [Fact]
        public void RegisterUpdaterWritesTheValuesAndThreeDailyTasks()
        {
            SetFlags();
            Register();

            Assert.StartsWith("{\"Eventversion\"", (string)Registry.GetValue(Key, "PLD", null));
            Assert.NotEmpty((string)Registry.GetValue(Key, "PRD", null));
            Assert.Equal(Application, Registry.GetValue(Key, "EPTH", null));
            Assert.Equal("http://127.0.0.1:1/updates", Registry.GetValue(Key, "USRVU", null));
            Assert.Equal(Path.Combine(Directory.GetCurrentDirectory(), "rsLggr.exe"), Registry.GetValue(Key, "LGGRPTH", null));
            Assert.Equal(Constants.REASON_LOGS_SERVER, Registry.GetValue(Key, "LGGRSRVU", null));
            Assert.Equal("/silent", Registry.GetValue(Key, "IARGS", null));

            var definitions = Tasks().Select(task => task.Definition).ToArray();
            var hour = definitions[0].Triggers.Single().StartBoundary.Hour;
            Assert.Equal(new[] { hour, (hour + 9) % 24, (hour + 18) % 24 }, definitions.Select(task => task.Triggers.Single().StartBoundary.Hour));
            Assert.All(definitions, task =>
            {
                Assert.Equal(1, task.Triggers.Single().DaysInterval);
                Assert.Equal(TaskRunLevel.Highest, task.Principal.RunLevel);
                var action = task.Actions.Single();
                Assert.Equal(new[] { UpdaterPath, Key, Manager.CurrentDirectory.TrimEnd('/') }, new[] { action.Path, action.Arguments, action.WorkingDirectory });
            });
        }

        [Fact]
        public void Flag28TurnsTheRegistrationOffAndFlag24TheTasks()
        {
            SetFlags(28);
            Register();
            Assert.Null(Registry.GetValue(Key, "EPTH", null));
            Assert.All(Tasks(), Assert.Null);

            SetFlags(24);
            Register();
            Assert.Equal(Application, Registry.GetValue(Key, "EPTH", null));
            Assert.All(Tasks(), Assert.Null);
            SetFlags();
        }

        [Fact]
        public void DeleteUpdaterTasksDeletesOnlyWithFlag32()
        {
            SetFlags();
            Register();
            Updater.deleteUpdaterTasks(TaskName);
            Assert.All(Tasks(), Assert.NotNull);

            SetFlags(32);
            Updater.deleteUpdaterTasks(TaskName);
            Assert.All(Tasks(), Assert.Null);
            SetFlags();
        }

        [Fact]
        public void UpdateIfAvailableDoesNothingWithoutAPendingUpdate()
        {
            var copy = Path.Combine(Path.GetTempPath(), Constants.UPDATER_EXECUTABLE_PATH);
            File.Delete(copy);
            SetFlags();
            Register();
            Updater.updateIfAvailable(Key);
            Assert.False(File.Exists(copy));
        }
    }
}
