/*
 * Checks the app's start in a single test, and orders the xUnit collections so that this test runs
 * first. The start runs through SceneFixture.EnsureStarted while every error, exception and assert
 * logged is collected. The test then checks the loaded scene, model, tools and cloud model dialog,
 * checks that port 17352 accepts a connection, and checks that nothing was logged as an error.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using UnityEngine;
using UnityEngine.SceneManagement;
using VRSketch4.Dialog;
using Xunit;
using Xunit.Abstractions;

[assembly: TestCollectionOrderer("VRSketch4.Tests.StartFirst", "VRSketch4.Tests")]

namespace VRSketch4.Tests
{
    // SceneLoader keeps the scene's services for the whole process (SceneLoader.Get<T> stores the first one it
    // finds): the start runs before the tests that register services of their own.
    public class StartFirst : ITestCollectionOrderer
    {
        /// <summary>
        /// StartTests' collection gets key 0 and every other collection gets 1. OrderBy is stable,
        /// so the others keep the order they came in.
        /// </summary>
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections) =>
            collections.OrderBy(c => c.DisplayName.EndsWith("." + nameof(StartTests)) ? 0 : 1);
    }

    public class StartTests
    {
        [Fact]
        public void The_start_loads_Scene_1_with_the_Model_and_the_tools_and_listens_for_SketchUp()
        {
            var errors = new List<string>();
            // Each error, exception or assert logged during the start is added to the list with
            // its stack, and the list must be empty at the end.
            Application.LogCallback log = (message, stack, type) =>
            {
                if (type == LogType.Exception || type == LogType.Error || type == LogType.Assert)
                    errors.Add(message + "\n" + stack);
            };
            Application.logMessageReceived += log;
            try
            {
                SceneFixture.EnsureStarted();

                Assert.True(SceneManager.GetSceneByName("Scene 1").IsValid());
                var model = SceneLoader.Get<Model>();
                Assert.Same(Object.FindObjectOfType<Model>(), model);
                Assert.NotNull(model.materials);
                Assert.False(model.referentialObject.activeSelf);
                var toolbox = SceneLoader.Get<ToolSelectionUI>();
                Assert.Contains("Pencil", toolbox.GetComponentsInChildren<GrayTool>(true).Select(g => g.toolName));
                Assert.Same(toolbox, ToolBase.FindTool<T_Teleport>().GetComponentInParent<ToolSelectionUI>());
                Assert.NotNull(PopupDialogsContainer.GetDialog<Standalone.CloudModelDlg>());   // waits for a model

                // The connection is closed at once. It can stay in the listening queue, which
                // SketchUpWithModel.Connect retries past.
                using (var sketchup = new TcpClient())
                    sketchup.Connect(IPAddress.Loopback, 17352);
                Assert.Empty(errors);
            }
            finally
            {
                Application.logMessageReceived -= log;
            }
        }
    }
}
