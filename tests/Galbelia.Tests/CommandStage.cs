using System.Collections.Generic;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Yarn.Unity;

/// <summary>Scaffolding for Yarn command tests: a "Dialogue" runner with a project, and YarnEvents registered on it by their Start.</summary>
static class CommandStage
{
    /// <summary>A "Dialogue"-tagged runner holding the Yarn source's nodes (built in the current scene).</summary>
    public static DialogueRunner Runner(string yarn, string name = "Dialogue Runner")
    {
        // The tag lets anything that looks up the runner by "Dialogue" find this one.
        var runner = new GameObject(name) { tag = "Dialogue" }.AddComponent<DialogueRunner>();
        Engine.Set(runner, "yarnProject", StandIn.Yarn.Project(yarn));
        return runner;
    }

    /// <summary>One node per (title, body) pair.</summary>
    public static string Nodes(params (string title, string body)[] nodes)
    {
        var text = new System.Text.StringBuilder();
        // Each node is a header, a "---" line, its body, then "===", so a body line that is itself
        // "===" would end the node early.
        foreach (var (title, body) in nodes) text.Append($"title: {title}\n---\n{body}\n===\n");
        return text.ToString();
    }

    /// <summary>Starts the node and runs frames until the dialogue is over (false when it still runs after maxFrames).</summary>
    public static bool Run(DialogueRunner runner, string node, int maxFrames = 2000)
    {
        // The node must exist in the project built from the Yarn source.
        runner.StartDialogue(node);
        // This returns false when maxFrames pass and the dialogue is still running.
        return Engine.RunUntil(() => !runner.IsDialogueRunning, maxFrames);
    }

    /// <summary>In the scene being built: a main camera and the dialogue box the runner shows lines in (HorizontalLinePresenter
    /// with its background CanvasFader, and a HorizontalPresenterButtonHandler's continue button the player clicks).</summary>
    public static (CanvasFader background, Button continueButton) DialogueBox(DialogueRunner runner)
    {
        new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
        var canvas = UI.ScreenCanvas();
        var background = Engine.UIObject("Background", canvas.transform).AddComponent<CanvasFader>();
        var continueButton = Engine.UIObject("Continue", canvas.transform).AddComponent<Button>();
        var presenter = Engine.UIObject("Line Presenter", canvas.transform).AddComponent<HorizontalLinePresenter>();
        var handler = presenter.gameObject.AddComponent<HorizontalPresenterButtonHandler>();
        // The handler needs both the continue button it shows and the runner it advances.
        Engine.Set(handler, "_continueButton", continueButton);
        Engine.Set(handler, "_dialogueRunner", runner);
        Engine.Set(presenter, "_lineText", Engine.UIObject("Line", canvas.transform).AddComponent<TextMeshProUGUI>());
        Engine.Set(presenter, "_canvasFader", background);
        // The handler is listed among the presenter's markup handlers so it hears the line's
        // action markup.
        Engine.Set(presenter, "eventHandlers", new List<ActionMarkupHandler> { handler });
        // Only this presenter is registered with the runner.
        StandIn.Yarn.Presenters(runner, presenter);
        return (background, continueButton);
    }
}
