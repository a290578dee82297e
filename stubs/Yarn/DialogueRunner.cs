// Stand-in for Yarn Spinner 3's DialogueRunner (Yarn.Unity) and Dialogue (Yarn): runs a node of its YarnProject,
// handing lines and options to its presenters, commands to registered handlers and [YarnCommand] methods, and
// calling registered functions from <<if>> and {...}; onDialogueStart/onDialogueComplete around a run.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Events;
using Yarn.Markup;

namespace Yarn
{
    public class Dialogue
    {
        readonly Unity.DialogueRunner _runner;
        internal Dialogue(Unity.DialogueRunner runner) { _runner = runner; }

        public string CurrentNode { get; internal set; }

        public string GetHeaderValue(string nodeName, string headerName)
        {
            var project = _runner.YarnProject;
            if (project == null || nodeName == null || !project.Nodes.TryGetValue(nodeName, out var node)) return null;
            return node.Headers.TryGetValue(headerName, out var value) ? value : null;
        }
    }
}

namespace Yarn.Unity
{
    public partial class DialogueRunner : MonoBehaviour
    {
        [SerializeField] YarnProject yarnProject;
        [SerializeField] VariableStorageBehaviour variableStorage;
        [SerializeField] List<DialoguePresenterBase> dialoguePresenters = new();

        public UnityEvent onDialogueStart = new UnityEvent();
        public UnityEvent onDialogueComplete = new UnityEvent();

        readonly Dictionary<string, Delegate> _commands = new();
        readonly Dictionary<string, Delegate> _functions = new();
        Run _run;
        Dialogue _dialogue;

        sealed class Run
        {
            public readonly CancellationTokenSource Stop = new();
            public readonly TaskCompletionSource<bool> Done = new();
            public CancellationTokenSource NextLine, HurryUp;
            public bool Finished;
            public bool Stopping => Stop.IsCancellationRequested;
        }

        sealed class DialogueError : Exception { public DialogueError(string message) : base(message) { } }

        const string End = "\0end";

        public bool IsDialogueRunning { get; private set; }
        public YarnProject YarnProject => yarnProject;
        public Dialogue Dialogue => _dialogue ??= new Dialogue(this);
        public VariableStorageBehaviour VariableStorage => variableStorage;
        /// <summary>Completes when the current dialogue has ended.</summary>
        public YarnTask DialogueTask => _run == null ? YarnTask.CompletedTask : new YarnTask(_run.Done.Task);
        public static YarnTask<DialogueOption> NoOptionSelected => YarnTask.FromResult<DialogueOption>(null);

        IEnumerable<DialoguePresenterBase> Presenters => dialoguePresenters.Where(p => p != null).ToList();

        void Awake()
        {
            if (variableStorage == null) variableStorage = gameObject.AddComponent<InMemoryVariableStorage>();
        }

        void OnDestroy()
        {
            var run = _run;
            if (run == null || run.Finished) return;
            run.Finished = true;
            run.Stop.Cancel();
            IsDialogueRunning = false;
            Dialogue.CurrentNode = null;
            run.Done.TrySetResult(true);
        }

        public void SetProject(YarnProject project)
        {
            if (IsDialogueRunning) throw new InvalidOperationException("Can't set the project while the dialogue runner is running dialogue");
            yarnProject = project;
        }

        // ------------------------------------------------------------ registration

        public void AddCommandHandler(string commandName, Action handler) => _commands[commandName] = handler;
        public void AddCommandHandler<T1>(string commandName, Action<T1> handler) => _commands[commandName] = handler;
        public void AddCommandHandler<T1, T2>(string commandName, Action<T1, T2> handler) => _commands[commandName] = handler;
        public void AddCommandHandler<T1, T2, T3>(string commandName, Action<T1, T2, T3> handler) => _commands[commandName] = handler;
        public void AddCommandHandler(string commandName, Func<YarnTask> handler) => _commands[commandName] = handler;
        public void AddCommandHandler<T1>(string commandName, Func<T1, YarnTask> handler) => _commands[commandName] = handler;
        public void AddCommandHandler<T1, T2>(string commandName, Func<T1, T2, YarnTask> handler) => _commands[commandName] = handler;
        public void AddCommandHandler<T1, T2, T3>(string commandName, Func<T1, T2, T3, YarnTask> handler) => _commands[commandName] = handler;
        public void AddCommandHandler<T1, T2, T3, T4>(string commandName, Func<T1, T2, T3, T4, YarnTask> handler) => _commands[commandName] = handler;
        public void AddCommandHandler<T1, T2, T3, T4, T5>(string commandName, Func<T1, T2, T3, T4, T5, YarnTask> handler) => _commands[commandName] = handler;
        public void AddCommandHandler<T1, T2, T3, T4, T5, T6>(string commandName, Func<T1, T2, T3, T4, T5, T6, YarnTask> handler) => _commands[commandName] = handler;
        public void AddCommandHandler<T1, T2, T3, T4>(string commandName, Func<T1, T2, T3, T4, Task> handler) => _commands[commandName] = handler;
        public void RemoveCommandHandler(string commandName) => _commands.Remove(commandName);

        public void AddFunction<TResult>(string name, Func<TResult> implementation) => _functions[name] = implementation;
        public void AddFunction<T1, TResult>(string name, Func<T1, TResult> implementation) => _functions[name] = implementation;
        public void AddFunction<T1, T2, TResult>(string name, Func<T1, T2, TResult> implementation) => _functions[name] = implementation;
        public void RemoveFunction(string name) => _functions.Remove(name);

        // ------------------------------------------------------------ starting, stopping, advancing

        /// <summary>Starts the node: IsDialogueRunning and onDialogueStart at once, then every presenter's
        /// OnDialogueStartedAsync; the node's content runs from the loop's next turn. Completes once the presenters started.</summary>
        public async YarnTask StartDialogue(string nodeName)
        {
            if (IsDialogueRunning)
            {
                Debug.LogError($"Can't start dialogue from node {nodeName}: the dialogue is currently in the middle of running. Stop the dialogue first.");
                return;
            }
            var run = _run = new Run();
            IsDialogueRunning = true;
            Dialogue.CurrentNode = nodeName;
            Raise(onDialogueStart);
            await ForEachPresenter(p => p.OnDialogueStartedAsync());
            if (!run.Stopping) Execute(run, nodeName).Forget();
        }

        /// <summary>Stops the dialogue: cancels the line and options, then ends it as if it had run out.</summary>
        public async YarnTask Stop()
        {
            var run = _run;
            if (run == null || run.Finished) return;
            await Finish(run);
        }

        public void RequestNextLine() => _run?.NextLine?.Cancel();

        public void RequestHurryUpLine() => _run?.HurryUp?.Cancel();

        async YarnTask Execute(Run run, string node)
        {
            try
            {
                await Task.Yield();
                if (run.Stopping) return;
                if (yarnProject == null) throw new DialogueError($"{name}: can't run node \"{node}\": the dialogue runner has no Yarn Project");
                while (!run.Stopping)
                {
                    if (!yarnProject.Nodes.TryGetValue(node, out var n)) throw new DialogueError($"No node named \"{node}\" has been loaded.");
                    Dialogue.CurrentNode = node;
                    node = await Block(run, n.Body);
                    if (node == null || node == End) break;
                }
            }
            catch (Exception e)
            {
                if (run.Stopping) { }
                else if (e is DialogueError) Debug.LogError(e.Message);
                else Loop.Report(e);
            }
            await Finish(run);
        }

        async YarnTask Finish(Run run)
        {
            if (run.Finished) return;
            run.Finished = true;
            run.Stop.Cancel();
            await ForEachPresenter(p => p.OnDialogueCompleteAsync());
            if (_run == run)
            {
                IsDialogueRunning = false;
                Dialogue.CurrentNode = null;
            }
            Raise(onDialogueComplete);
            run.Done.TrySetResult(true);
        }

        static void Raise(UnityEvent unityEvent)
        {
            try { unityEvent.Invoke(); }
            catch (Exception e) { Loop.Report(e); }
        }

        /// <summary>Runs statements; returns null when they ran out, a node name to jump to, or End.</summary>
        async Task<string> Block(Run run, List<Statement> statements)
        {
            foreach (var s in statements ?? new List<Statement>())
            {
                if (run.Stopping) return End;
                string next = null;
                switch (s.Kind)
                {
                    case StatementKind.Line: await RunLine(run, MakeLine(s)); break;
                    case StatementKind.Command: await RunCommand(s); break;
                    case StatementKind.Jump: return Interpolate(s.Text).Trim();
                    case StatementKind.Stop: return End;
                    case StatementKind.Set: SetVariable(s.Text, Evaluate(s.Condition)); break;
                    case StatementKind.If: next = await Block(run, YarnValues.Truthy(Evaluate(s.Condition)) ? s.Body : s.Else); break;
                    case StatementKind.Options:
                        var chosen = await RunOptions(run, s);
                        if (chosen == null) return End;
                        next = await Block(run, chosen.Body);
                        break;
                }
                if (next != null) return next;
            }
            return run.Stopping ? End : null;
        }

        LocalizedLine MakeLine(Statement s)
        {
            // The text comes straight from the statement, with {expressions} filled in; Yarn
            // Spinner instead looks the line up by its ID through a line provider, which is where
            // localisation happens.
            string text = Interpolate(s.Text);
            var markup = LineParser.Parse(text);
            bool hasName = markup.TryGetAttributeWithName("character", out var character);
            return new LocalizedLine
            {
                TextID = s.Id,
                Text = markup,
                TextWithoutCharacterName = hasName ? markup.DeleteRange(character) : markup,
                CharacterName = hasName ? character.Properties["name"].StringValue : null,
                Metadata = s.Tags,
            };
        }

        async Task RunLine(Run run, LocalizedLine line)
        {
            run.NextLine = CancellationTokenSource.CreateLinkedTokenSource(run.Stop.Token);
            run.HurryUp = CancellationTokenSource.CreateLinkedTokenSource(run.NextLine.Token);
            var token = new LineCancellationToken { NextLineToken = run.NextLine.Token, HurryUpToken = run.HurryUp.Token };
            await ForEachPresenter(p => p.RunLineAsync(line, token));
            run.NextLine = run.HurryUp = null;
        }

        /// <summary>Offers the options to every presenter; the first non-null answer wins and the others are cancelled.</summary>
        async Task<Statement> RunOptions(Run run, Statement s)
        {
            var options = s.Options.Select((o, i) => new DialogueOption
            {
                DialogueOptionID = i,
                Line = MakeLine(o),
                IsAvailable = o.Condition == null || YarnValues.Truthy(Evaluate(o.Condition)),
            }).ToArray();
            if (!options.Any(o => o.IsAvailable)) return new Statement();
            var cancel = CancellationTokenSource.CreateLinkedTokenSource(run.Stop.Token);
            var all = Presenters.Select(p => Answer(p, options, cancel.Token)).ToList();
            var pending = all.ToList();
            DialogueOption chosen = null;
            while (chosen == null && pending.Count > 0)
            {
                var done = await Task.WhenAny(pending);
                pending.Remove(done);
                chosen = done.Result;
            }
            cancel.Cancel();
            await Task.WhenAll(all);
            if (run.Stopping) return null;
            int index = chosen == null ? -1 : Array.IndexOf(options, chosen);
            if (index < 0) throw new DialogueError(chosen == null ? "No dialogue presenter selected an option." : "A presenter returned an option that was not offered.");
            return s.Options[index];
        }

        static async Task<DialogueOption> Answer(DialoguePresenterBase presenter, DialogueOption[] options, CancellationToken token)
        {
            try { return await presenter.RunOptionsAsync(options, token); }
            catch (OperationCanceledException) { return null; }
            catch (Exception e) { Loop.Report(e); return null; }
        }

        async Task ForEachPresenter(Func<DialoguePresenterBase, YarnTask> call)
        {
            async Task Guarded(DialoguePresenterBase presenter)
            {
                try { await call(presenter); }
                catch (OperationCanceledException) { }
                catch (Exception e) { Loop.Report(e); }
            }
            await Task.WhenAll(Presenters.Select(Guarded).ToList());
        }

        // ------------------------------------------------------------ commands

        async Task RunCommand(Statement s)
        {
            var words = Split(Interpolate(s.Text), ' ', true);
            string command = words[0];
            var args = words.Skip(1).ToArray();
            object result;
            // Only handlers added with AddCommandHandler and [YarnCommand] methods are looked up,
            // so Yarn Spinner's built-in wait command fails here as an unknown command unless one
            // of those supplies it.
            if (_commands.TryGetValue(command, out var handler))
                result = Call(handler.Method, handler.Target, args, command, handler);
            else if (AttributeCommands.TryGetValue(command, out var methods))
                result = CallAttributed(methods, args, command);
            else
                throw new DialogueError($"No Command \"{command}\" was found. Did you remember to use the YarnCommand attribute or AddCommandHandler() function in C#?");
            switch (result)
            {
                case YarnTask task: await task; break;
                case Task task: await task; break;
                case IEnumerator routine: await Routine(StartCoroutine(routine)); break;
                case Coroutine co: await Routine(co); break;
            }
        }

        static Task Routine(Coroutine co) => co == null ? Task.CompletedTask : Loop.Wait(() => co._done || co._stopped || !co._owner.gameObject.activeInHierarchy, default, 0);

        object CallAttributed(List<MethodInfo> methods, string[] args, string command)
        {
            int Count(MethodInfo m) => m.IsStatic ? args.Length : args.Length - 1;
            var method = methods.FirstOrDefault(m => m.GetParameters().Length == Count(m))
                         ?? methods.FirstOrDefault(m => Count(m) >= 0 && m.GetParameters().Count(p => !p.HasDefaultValue) <= Count(m) && m.GetParameters().Length >= Count(m));
            if (method == null) throw new DialogueError($"Command \"{command}\" was given {args.Length} arguments, which no [YarnCommand] method of that name takes.");
            if (method.IsStatic) return Call(method, null, args, command, null);
            var target = GameObject.Find(args[0]);
            if (target == null) throw new DialogueError($"Can't run command \"{command}\": no game object named \"{args[0]}\" was found.");
            var component = target.GetComponent(method.DeclaringType);
            if (component == null) throw new DialogueError($"Can't run command \"{command}\": \"{args[0]}\" has no {method.DeclaringType.Name}.");
            return Call(method, component, args.Skip(1).ToArray(), command, null);
        }

        static object Call(MethodInfo method, object target, object[] args, string name, Delegate handler)
        {
            var parameters = method.GetParameters();
            if (args.Length > parameters.Length) throw new DialogueError($"\"{name}\" takes {parameters.Length} arguments, but was given {args.Length}.");
            var values = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                if (i >= args.Length)
                {
                    if (!parameters[i].HasDefaultValue) throw new DialogueError($"\"{name}\" requires {parameters.Count(p => !p.HasDefaultValue)} arguments, but was given {args.Length}.");
                    values[i] = parameters[i].DefaultValue;
                    continue;
                }
                try { values[i] = YarnValues.ConvertTo(args[i], parameters[i].ParameterType); }
                catch (Exception e) when (e is FormatException or InvalidCastException or ArgumentException or OverflowException)
                {
                    throw new DialogueError($"\"{name}\": can't convert argument {i + 1} (\"{args[i]}\") to {parameters[i].ParameterType.Name}.");
                }
            }
            try { return handler != null ? handler.DynamicInvoke(values) : method.Invoke(target, values); }
            catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
        }

        static (int assemblies, Dictionary<string, List<MethodInfo>> methods) _attributeCommands;
        static Dictionary<string, List<MethodInfo>> AttributeCommands
        {
            get
            {
                var assemblies = AppDomain.CurrentDomain.GetAssemblies();
                if (_attributeCommands.methods == null || _attributeCommands.assemblies != assemblies.Length)
                    _attributeCommands = (assemblies.Length, FindAttributeCommands(assemblies));
                return _attributeCommands.methods;
            }
        }
        static Dictionary<string, List<MethodInfo>> FindAttributeCommands(Assembly[] assemblies) => assemblies
            .Where(a => !a.IsDynamic && !a.FullName.StartsWith("System") && !a.FullName.StartsWith("Microsoft") && !a.FullName.StartsWith("xunit"))
            .SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); } })
            .SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly))
            .Select(m => (m, attribute: m.GetCustomAttribute<YarnCommandAttribute>()))
            .Where(x => x.attribute != null)
            .GroupBy(x => x.attribute.Name ?? x.m.Name)
            .ToDictionary(g => g.Key, g => g.Select(x => x.m).ToList());

        // ------------------------------------------------------------ variables, functions and {expressions}

        void SetVariable(string variable, object value)
        {
            switch (value)
            {
                case bool b: VariableStorage.SetValue(variable, b); break;
                case float f: VariableStorage.SetValue(variable, f); break;
                default: VariableStorage.SetValue(variable, YarnValues.Format(value)); break;
            }
        }

        /// <summary>Replaces each {expression} with its value.</summary>
        string Interpolate(string text)
        {
            for (int open = text.IndexOf('{'); open >= 0; open = text.IndexOf('{', open))
            {
                int close = text.IndexOf('}', open);
                if (close < 0) break;
                string value = YarnValues.Format(Evaluate(text[(open + 1)..close]));
                text = text[..open] + value + text[(close + 1)..];
                open += value.Length;
            }
            return text;
        }

        /// <summary>Evaluates a literal, a $variable, a function call fn(args) or `not`/`!` before one of these.</summary>
        object Evaluate(string expression)
        {
            // The evaluator only knows literals, $variables, function calls, parentheses and not
            // or ! in front of these. Yarn's arithmetic, comparison and and/or operators, and
            // escapes inside string literals, are missing. An expression such as $gold > 10 ends
            // in the "Can't evaluate" DialogueError.
            string e = expression.Trim();
            if (e.StartsWith("not ")) return !YarnValues.Truthy(Evaluate(e[4..]));
            if (e.StartsWith("!")) return !YarnValues.Truthy(Evaluate(e[1..]));
            if (e.StartsWith("(") && e.EndsWith(")")) return Evaluate(e[1..^1]);
            if (e.StartsWith("$")) return VariableStorage != null && VariableStorage.TryGetValue(e, out object v) ? v : null;
            if (e == "true" || e == "false") return e == "true";
            if (e.Length >= 2 && e[0] == '"' && e[^1] == '"') return e[1..^1];
            if (float.TryParse(e, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float f)) return f;
            int paren = e.IndexOf('(');
            if (paren <= 0 || !e.EndsWith(")")) throw new DialogueError($"Can't evaluate \"{expression}\".");
            string function = e[..paren].Trim();
            if (!_functions.TryGetValue(function, out var implementation)) throw new DialogueError($"No function named \"{function}\" has been registered.");
            var args = Split(e[(paren + 1)..^1], ',', false).Select(Evaluate).ToArray();
            return YarnValues.FromResult(Call(implementation.Method, implementation.Target, args, function, implementation));
        }

        /// <summary>Splits on the separator outside quotes and parentheses; quotes are dropped when asked.</summary>
        static List<string> Split(string text, char separator, bool unquote)
        {
            var parts = new List<string>();
            var current = new System.Text.StringBuilder();
            bool quoted = false;
            int depth = 0;
            foreach (char c in text)
            {
                if (c == '"') { quoted = !quoted; if (unquote) continue; }
                if (!quoted && c == '(') depth++;
                if (!quoted && c == ')') depth--;
                if (!quoted && depth == 0 && (c == separator || (separator == ' ' && char.IsWhiteSpace(c))))
                {
                    if (current.Length > 0 || separator != ' ') parts.Add(current.ToString().Trim());
                    current.Clear();
                }
                else current.Append(c);
            }
            if (current.Length > 0 || parts.Count > 0) parts.Add(current.ToString().Trim());
            return parts;
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class YarnCommandAttribute : Attribute
    {
        public string Name { get; set; }
        public YarnCommandAttribute(string name = null) { Name = name; }
    }
}
