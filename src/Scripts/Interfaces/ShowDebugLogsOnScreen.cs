#define ENABLE_LOG

using System.Collections.Concurrent;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Mirrors Unity log output into a capped, recycled list of on-screen text lines.
/// </summary>
public class ShowDebugLogsOnScreen : MonoBehaviour
{
    [SerializeField] private GameObject _logLinePrefab;
    [SerializeField] private VerticalLayoutGroup _debugContent;
    [SerializeField] private GameObject _logScreen;
    [SerializeField] private string _showLogs = "Show logs";
    [SerializeField] private string _hideLogs = "Hide logs";
    [SerializeField] private TMP_Text _buttonText;
    [SerializeField] private int _stackTraceFontSize = 10;
    [SerializeField] private bool _stackTrace;
    // Maximum of logs that can be shown on screen at any given time.
    // Recommend to be set to the max screen height / font size of a single log line
    [SerializeField] private int _maxLogsOnScreen = 40;
    [SerializeField] private bool _dontDestroy;

    [Header("Colors")]
    [SerializeField] private Color _normal; // Color of the normal debug log line
    [SerializeField] private Color _warning; // Color of the warning log line
    [SerializeField] private Color _error; // Color of the error log line

    private List<TMP_Text> _logLines = new List<TMP_Text>();

    // Thread-safe buffer filled from whatever thread Unity uses to deliver log messages.
    // The callback must not touch any Unity object (TMP/UI/GameObject are main-thread only),
    // so its payload has to be plain data.
    private readonly struct PendingLog
    {
        public readonly string Message;
        public readonly string StackTrace;
        public readonly LogType Type;

        public PendingLog(string message, string stackTrace, LogType type)
        {
            Message = message;
            StackTrace = stackTrace;
            Type = type;
        }
    }

    private readonly ConcurrentQueue<PendingLog> _pending = new ConcurrentQueue<PendingLog>();
    // Cap on entries held back waiting for the main thread, so a runaway log source
    // can't grow the queue without bound while the UI updates are throttled.
    private const int MaxQueuedLogs = 256;
    // Max UI log lines created per frame, to avoid a layout-rebuild burst
    // (one Relayout per frame at most) freezing the main thread.
    private const int MaxProcessedPerFrame = 20;
    private int _defaultFontSize = -1;

    private void Awake()
    {
        if (!gameObject.activeSelf)
        {
            enabled = false;
            return;
        }
        if (_dontDestroy)
        {
            // Requires a parent. The whole parent hierarchy is kept across scene loads.
            DontDestroyOnLoad(gameObject.transform.parent.gameObject);
        }
        _logLines = new List<TMP_Text>();
    }

    private void OnEnable()
    {
        // The threaded callback may fire on any thread; HandleLog only queues plain data
        // and the UI work happens in Update on the main thread.
        Application.logMessageReceivedThreaded += HandleLog;
    }

    private void OnDisable()
    {
        Application.logMessageReceivedThreaded -= HandleLog;
    }

    // check for log toggle button click and hide/show logs on screen
    public void HandleButtonClick()
    {
        if (_logScreen == null)
        {
            return;
        }

        if (_logScreen.activeSelf)
        {
            _logScreen.SetActive(false);
            if (_buttonText != null)
            {
                _buttonText.text = _showLogs;
            }
        }
        else
        {
            _logScreen.SetActive(true);
            if (_buttonText != null)
            {
                _buttonText.text = _hideLogs;
            }
        }
    }

    public void OpenLogScreen()
    {
        if (_logScreen == null)
        {
            return;
        }

        if (_logScreen.activeSelf == false)
        {
            HandleButtonClick();
        }
    }

    // Runs on an arbitrary thread: no Unity main-thread API here, only cheap ConcurrentQueue work.
    public void HandleLog(string logString, string stackTrace, LogType type)
    {
        // Empty messages never produce a line.
        if (string.IsNullOrEmpty(logString))
        {
            return;
        }

        // Known spammy warning about a missing glyph; skip it.
        if (logString.StartsWith("The character with Unicode"))
        {
            return;
        }

        // When full, new messages are dropped and queued ones are kept. The count check and
        // Enqueue are not atomic, so concurrent threads can push slightly past the cap.
        if (_pending.Count >= MaxQueuedLogs)
        {
            return;
        }

        var sanitized = logString.Replace("►", "-");
        _pending.Enqueue(new PendingLog(sanitized, stackTrace, type));
    }

    private void Update()
    {
        // Drain queued logs into UI lines. Throttled to a few lines per frame and
        // coalesced into one Relayout.
        // Guard with IsEmpty so a long quiet spell doesn't run the loop every frame.
        if (_pending.IsEmpty)
        {
            return;
        }
        var processed = 0;
        var createdAny = false;
        // The frame cap is checked before TryDequeue, so reaching it never dequeues and loses an
        // entry.
        while (processed < MaxProcessedPerFrame && _pending.TryDequeue(out var entry))
        {
            processed++;
            if (DisplayLog(entry))
            {
                createdAny = true;
            }
        }
        // Skips the relayout when every entry failed to produce a line.
        if (createdAny && _debugContent != null)
        {
            GeneralUtils.Relayout(_debugContent);
        }
    }

    // Main thread only. Reuses and recycles a fixed pool of line objects.
    private bool DisplayLog(PendingLog entry)
    {
        var logLine = InstantiateTextField(_logLinePrefab);
        if (logLine == null)
        {
            return false;
        }

        // The base size is read once from the first line. It is reapplied every time because a
        // recycled line may last have served as a smaller stack-trace line.
        if (_defaultFontSize < 0)
        {
            _defaultFontSize = (int)logLine.fontSize;
        }

        logLine.text = entry.Message;
        logLine.fontSize = _defaultFontSize;
        logLine.color = ColorFor(entry.Type);

        // A stack trace takes a second pool slot, so with 40 slots only about 20 messages stay
        // visible.
        if (_stackTrace)
        {
            var stackTrace = InstantiateTextField(_logLinePrefab);
            if (stackTrace != null)
            {
                stackTrace.text = entry.StackTrace;
                stackTrace.fontSize = _stackTraceFontSize;
                stackTrace.color = ColorFor(entry.Type);
            }
        }

        return true;
    }

    /// <summary>
    /// Exceptions and asserts share the error color. Unknown types fall back to normal.
    /// </summary>
    private Color ColorFor(LogType type)
    {
        return type switch
        {
            LogType.Log => _normal,
            LogType.Warning => _warning,
            LogType.Error => _error,
            LogType.Exception => _error,
            LogType.Assert => _error,
            _ => _normal,
        };
    }

    private TMP_Text InstantiateTextField(GameObject prefab)
    {
        if (prefab == null || _debugContent == null)
        {
            return null;
        }

        TMP_Text logLine = null;

        // At capacity, the oldest line (index 0) moves to the end and is reused. List order
        // matches sibling order because each reused line also becomes the last sibling.
        if (_logLines.Count >= _maxLogsOnScreen)
        {
            logLine = _logLines[0];
            _logLines.RemoveAt(0);
            // A destroyed line leaves the pool. This call yields no line, and the next call
            // instantiates a replacement because the count has dropped below the cap.
            if (logLine == null)
            {
                return null;
            }
            _logLines.Add(logLine);
        }
        else
        {
            var logObj = Instantiate(prefab);
            logLine = logObj.GetComponent<TMP_Text>();
            if (logLine != null)
            {
                // Passing false keeps the prefab's local layout values instead of preserving its
                // world position.
                logLine.transform.SetParent(_debugContent.transform, false);
                _logLines.Add(logLine);
            }
            else
            {
                Destroy(logObj);
                return null;
            }
        }

        if (logLine != null)
        {
            // The newest line always goes to the bottom of the layout.
            logLine.transform.SetAsLastSibling();
        }

        return logLine;
    }
}
