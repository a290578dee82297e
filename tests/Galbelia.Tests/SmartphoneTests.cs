/*
 * Tests for the phone-chat presenter. Each test calls Scene to build a phone, two people and a
 * Yarn runner, starts a dialogue, and then polls with ChatStage.Until until the expected bubbles
 * have faded in. It then checks which bubble prefab was used, the bubble text and colours, the
 * FMOD one-shots and the Animator bools on the player. Scene assigns the four instance fields
 * inside its build callback, so it must run before a test reads any of them.
 */
using System.Linq;
using FMODUnity;
using StandIn;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Xunit;
using Yarn.Unity;

// Smartphone chat.
public class SmartphoneTests
{
    /// <summary>
    /// Each person is given a distinct colour so a test can tell whose colour the presenter put on
    /// a bubble background or name label.
    /// </summary>
    static readonly Color VanessaColor = new(0.9f, 0.3f, 0.3f), MarieColor = new(0.2f, 0.4f, 0.9f);
    /// <summary>
    /// These are the paths of the presenter's sent and received sounds, and Fmod.Of filters the
    /// recorded instances by these same strings.
    /// </summary>
    const string Sent = "event:/UI/MessageSent", Received = "event:/UI/MessageReceived";

    DialogueRunner _runner;
    Animator _player;
    RectTransform _bubbles, _options;

    /// <summary>A scene with the player (Vanessa, tagged Player, her Animator below), Marie, a CharacterTracker,
    /// and the "Smartphone" runner whose presenter fills the phone's bubbles container.</summary>
    void Scene(string yarn, SmartphonePresenter.SmartphoneColorSetting colors = SmartphonePresenter.SmartphoneColorSetting.ChangeBubbleColor,
        bool tracker = true, bool optionsContainer = true)
    {
        ChatStage.Reset();
        ChatStage.Build(() =>
        {
            ChatStage.Camera();
            var vanessa = ChatStage.Person("Vanessa", CharacterID.ID.Vanessa, VanessaColor, tag: "Player");
            // The player's Animator sits on a child of Vanessa, and tests read the phoneIdle and
            // phoneTyping bools from it.
            _player = new GameObject("Model").AddComponent<Animator>();
            _player.transform.SetParent(vanessa.transform);
            ChatStage.Person("Marie", CharacterID.ID.Marie, MarieColor);
            // Tests can leave out the CharacterTracker to check bubble sides without it.
            if (tracker) new GameObject("CharacterTracker").AddComponent<CharacterTracker>();

            var canvas = UI.ScreenCanvas();
            var screen = Engine.UIObject("Phone", canvas.transform);
            var fader = screen.AddComponent<CanvasFader>();
            _bubbles = (RectTransform)Engine.UIObject("Bubbles", screen.transform).transform;
            // The options container is a child of the bubbles container, so bubbles and options
            // share one ordered list; when it is left out, null is written to _optionsContainer.
            _options = optionsContainer ? (RectTransform)Engine.UIObject("Options", _bubbles).transform : null;
            var phone = screen.AddComponent<SmartphonePresenter>();
            // Engine.Set writes private fields by name, so these strings must match the
            // presenter's serialized field names exactly.
            Engine.Set(phone, "_canvasFader", fader);
            Engine.Set(phone, "_bubblesContainer", _bubbles);
            Engine.Set(phone, "_optionsContainer", _options);
            Engine.Set(phone, "_bubblePrefabPlayer", Bubble("PlayerBubble"));
            Engine.Set(phone, "_bubblePrefabFriend", Bubble("FriendBubble"));
            // The option Button's onClick gets a persistent listener to OnClicked, so UI.Click on
            // a spawned option reaches the option component.
            Engine.Set(phone, "_optionPrefab", Engine.Prefab("Option", go =>
            {
                var option = go.AddComponent<SmartphoneOption>();
                Engine.Set(option, "_textView", ChatStage.Text("Label", go.transform));
                Engine.AddPersistentListener(go.AddComponent<Button>().onClick, (UnityAction)option.OnClicked);
            }).GetComponent<SmartphoneOption>());
            Engine.Set(phone, "_sentSound", new EventReference { Path = Sent });
            Engine.Set(phone, "_receivedSound", new EventReference { Path = Received });
            Engine.Set(phone, "_colorSetting", colors);
            _runner = ChatStage.Runner("Smartphone Runner", "Smartphone", yarn, phone);
        });
    }

    /// <summary>
    /// The player and friend bubble prefabs differ only in name, which tests read back by prefix;
    /// the CanvasFader supplies the CanvasGroup whose alpha shows fade progress.
    /// </summary>
    static SmartphoneChatBubble Bubble(string name) => Engine.Prefab(name, go =>
    {
        go.AddComponent<CanvasFader>();
        var bubble = go.AddComponent<SmartphoneChatBubble>();
        Engine.Set(bubble, "_bubbleBackground", go.AddComponent<Image>());
        Engine.Set(bubble, "_textView", ChatStage.Text("Text", go.transform));
        Engine.Set(bubble, "_nameView", ChatStage.Text("Name", go.transform));
    }).GetComponent<SmartphoneChatBubble>();

    /// <summary>
    /// Lists the bubbles under the container in hierarchy order, which is the order a test indexes
    /// with Shown[0], Shown[1] and so on.
    /// </summary>
    SmartphoneChatBubble[] Shown => _bubbles.GetComponentsInChildren<SmartphoneChatBubble>();
    /// <summary>
    /// An alpha of 1 means a fade-in has finished and an alpha of 0 means the item has faded out.
    /// </summary>
    static float Alpha(Component c) => c.GetComponent<CanvasGroup>().alpha;
    static Color Background(SmartphoneChatBubble b) => b.GetComponent<Image>().color;

    [Fact]
    public void AFriendsMessageArrivesThenTheClickedOptionIsSentAsThePlayersBubble()
    {
        Scene(@"title: Chat
---
Marie: Are you coming?
-> On my way!
    Vanessa: On my way!
-> Not today.
    Vanessa: Sorry, not today.
===");
        _runner.StartDialogue("Chat");
        // The test waits for exactly one bubble at full alpha, not just for it to exist, because
        // the colour and sound checks come after the fade.
        ChatStage.Until(() => Shown.Length == 1 && Alpha(Shown[0]) == 1f, "Marie's bubble faded in");
        // The bubbles' parent is the Phone screen holding the presenter's CanvasFader, so alpha 1
        // means the phone itself is shown.
        Assert.Equal(1f, Alpha(_bubbles.parent));
        var friend = Shown[0];
        Assert.StartsWith("FriendBubble", friend.name);
        Assert.Equal("Are you coming?", friend.TextView.text);
        Assert.Equal(MarieColor, Background(friend));
        Assert.Single(Fmod.Of(Received), e => e.OneShot && e.StartCount == 1);
        Assert.True(_player.GetBool("phoneIdle"));
        Assert.False(_player.GetBool("phoneTyping"));

        // Advancing past Marie's line makes the two Yarn options appear in the options container.
        _runner.RequestNextLine();
        ChatStage.Until(() => _options.GetComponentsInChildren<SmartphoneOption>().Length == 2, "the options");
        var options = _options.GetComponentsInChildren<SmartphoneOption>();
        Assert.Equal(new[] { "On my way!", "Not today." }, options.Select(o => o.Text));

        // Clicking the second option must send its Yarn line "Sorry, not today.", not the option
        // label "Not today.".
        UI.Click(options[1].gameObject);
        ChatStage.Until(() => Shown.Length == 2 && Alpha(Shown[1]) == 1f, "the player's bubble faded in");
        Assert.Empty(_options.GetComponentsInChildren<SmartphoneOption>());
        var sent = Shown[1];
        Assert.StartsWith("PlayerBubble", sent.name);
        Assert.Equal("Sorry, not today.", sent.TextView.text);
        Assert.Equal(VanessaColor, Background(sent));
        // The new player bubble is inserted before the options container, so the container stays
        // the last child: friend, sent, options.
        Assert.Equal(new[] { friend.transform, sent.transform, _options }, Enumerable.Range(0, 3).Select(_bubbles.GetChild));
        Assert.Single(Fmod.Of(Sent), e => e.OneShot);
        Assert.True(_player.GetBool("phoneTyping"));

        _runner.RequestNextLine();
        // Once the dialogue ends, the phone must have faded out and both animator bools must be
        // cleared.
        ChatStage.Until(() => !_runner.IsDialogueRunning, "the chat's end");
        Assert.Equal(0f, Alpha(_bubbles.parent));
        Assert.False(_player.GetBool("phoneIdle"));
        Assert.False(_player.GetBool("phoneTyping"));
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void AnyFriendGetsTheFriendsBubbleButOnlyATrackedOneItsNameAndColour()
    {
        // With ChangeNameColor the character colour goes on the name label and backgrounds stay
        // white; "Unknown number" matches no tracked character, so it gets an empty name but still
        // a friend bubble.
        Scene(@"title: Chat
---
Marie: Hi!
Unknown number: Who is this?
===", SmartphonePresenter.SmartphoneColorSetting.ChangeNameColor);
        _runner.StartDialogue("Chat");
        ChatStage.Until(() => Shown.Length == 1 && Alpha(Shown[0]) == 1f, "Marie's bubble");
        _runner.RequestNextLine();
        ChatStage.Until(() => Shown.Length == 2 && Alpha(Shown[1]) == 1f, "the unknown number's bubble");

        var (friend, stranger) = (Shown[0], Shown[1]);
        Assert.StartsWith("FriendBubble", friend.name);
        Assert.Equal(("Marie", MarieColor, Color.white), (Name(friend).text, Name(friend).color, Background(friend)));
        Assert.StartsWith("FriendBubble", stranger.name);
        Assert.Equal(("Who is this?", "", Color.white, Color.white),
            (stranger.TextView.text, Name(stranger).text, Name(stranger).color, Background(stranger)));
        // Exactly two FMOD instances exist, both received sounds, one for each incoming line.
        Assert.Equal(new[] { Received, Received }, Fmod.Instances.Select(e => e.Path));
    }

    [Fact]
    public void WithoutTrackerOrOptionsContainerBubblesKeepTheirOrderAndSide()
    {
        // Without a tracker or options container, Vanessa's line must still get the player bubble,
        // and bubbles must keep their dialogue order.
        Scene(@"title: Chat
---
Marie: Hi!
Vanessa: Hello.
Marie: Bye.
===", tracker: false, optionsContainer: false);
        _runner.StartDialogue("Chat");
        // Each pass waits for bubble n to finish fading in, then advances; the third
        // RequestNextLine moves past the last line.
        for (var n = 1; n <= 3; n++)
        {
            ChatStage.Until(() => Shown.Length == n && Alpha(Shown[n - 1]) == 1f, "bubble " + n);
            _runner.RequestNextLine();
        }
        // "FriendBubble" and "PlayerBubble" are both 12 characters, so name[..12] drops any suffix
        // the instance name carries after the prefab name.
        Assert.Equal(new[] { "FriendBubble:Hi!", "PlayerBubble:Hello.", "FriendBubble:Bye." },
            Shown.Select(b => b.name[..12] + ":" + b.TextView.text));
    }

    static TMPro.TMP_Text Name(SmartphoneChatBubble b) => Engine.Get<TMPro.TMP_Text>(b, "_nameView");
}
