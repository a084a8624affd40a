// Stands in for the host's toolkit (namespace T.Toolkit): only the members the control calls.
// ObjectReference is a small in-memory tag table in place of the host's tag server.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace T.Toolkit
{
    public delegate Task TKAsyncAction();

    public enum eFieldTypeTk { String, Expression, Object }

    /// <summary>How the designer edits a property; the stand-in only tells the four kinds apart.</summary>
    public class EditInfo
    {
        public static readonly EditInfo FactoryNumberOrObject = new EditInfo(), FactoryExpression = new EditInfo(),
                                        FactoryObject = new EditInfo(), FactoryObjectOrString = new EditInfo();
    }

    public interface IPortableControl { void StartRuntime(); }

    public interface IHTML5ControlDependencies
    {
        string[] ControlDataJS { get; }
        string[] ControlDataCSS { get; }
    }

    public interface IControlConfig { void LoadControl(object control); }

    public interface IOnOK { bool OnOK(); }

    /// <summary>
    /// A reference to one tag of the in-memory table. "@Tag.Wind" and "Tag.Wind" name the same tag;
    /// a tag reads null until it is written.
    /// </summary>
    public class ObjectReference : IDisposable
    {
        static readonly object Sync = new object();
        static readonly Dictionary<string, object> Values = new Dictionary<string, object>();
        static readonly List<ObjectReference> Listeners = new List<ObjectReference>();
        readonly string _tag;
        // each action runs on the dispatcher of the thread that registered it
        readonly List<KeyValuePair<TKAsyncAction, Dispatcher>> _actions = new List<KeyValuePair<TKAsyncAction, Dispatcher>>();

        ObjectReference(string tag) { _tag = tag; }

        public static ObjectReference ParseExpression(string expression, object context) { return ParseObject(expression); }

        public static ObjectReference ParseObject(string name)
        {
            string tag = (name ?? "").Trim().TrimStart('@');
            return tag.Length == 0 ? null : new ObjectReference(tag);
        }

        public Task<object> GetValueAsync()
        {
            object v;
            lock (Sync) Values.TryGetValue(_tag, out v);
            return Task.FromResult(v);
        }

        /// <summary>Stores the value; when it changed, runs every action registered on the tag.</summary>
        public Task SetValueAsync(object value)
        {
            List<KeyValuePair<TKAsyncAction, Dispatcher>> run;
            lock (Sync)
            {
                object old;
                Values.TryGetValue(_tag, out old);
                if (Equals(old, value)) return Task.CompletedTask;
                Values[_tag] = value;
                run = Listeners.Where(r => r._tag == _tag).SelectMany(r => r._actions).ToList();
            }
            foreach (var a in run) a.Value.BeginInvoke(a.Key);
            return Task.CompletedTask;
        }

        public void RegisterEvent(TKAsyncAction action)
        {
            lock (Sync)
            {
                _actions.Add(new KeyValuePair<TKAsyncAction, Dispatcher>(action, Dispatcher.CurrentDispatcher));
                if (!Listeners.Contains(this)) Listeners.Add(this);
            }
        }

        /// <summary>Runs the action once, soon, on the calling thread's dispatcher.</summary>
        public static void AddEventToExecute(TKAsyncAction action) { Dispatcher.CurrentDispatcher.BeginInvoke(action); }

        public void Dispose()
        {
            lock (Sync) { Listeners.Remove(this); _actions.Clear(); }
        }
    }
}
