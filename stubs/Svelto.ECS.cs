// Stand-in for Svelto.ECS, the entity framework of nodes and node engines: the interfaces that the
// vehicle physics engine implements or calls, a root that keeps the nodes and hands them to the
// engines that accept them, and DispatchOnSet, a value that tells its listeners when it is set.
using System;
using System.Collections.Generic;
using Svelto.DataStructures;

namespace Svelto.ECS
{
    public interface INode
    {
        int ID { get; }
    }

    public interface INodesEngine
    {
        Type[] AcceptedNodes();
        void Add(INode node);
        void Remove(INode node);
    }

    public interface IQueryableNodeEngine
    {
        IEngineNodeDB nodesDB { set; }
    }

    public interface ICallBackOnAddEngine
    {
        void Ready();
    }

    public interface IEngineNodeDB
    {
        bool TryQueryNode<T>(int ID, out T node);
        FasterList<T> QueryNodes<T>();
    }

    /// <summary>
    /// Does the framework's part: engines added here get the node database and their Ready call;
    /// nodes built or removed here are handed to each engine whose AcceptedNodes lists their type.
    /// </summary>
    public sealed class EnginesRoot : IEngineNodeDB
    {
        private readonly List<INodesEngine> _engines = new List<INodesEngine>();
        private readonly List<INode>        _nodes   = new List<INode>();

        public void AddEngine(INodesEngine engine)
        {
            IQueryableNodeEngine queryable = engine as IQueryableNodeEngine;

            if (queryable != null) queryable.nodesDB = this;

            ICallBackOnAddEngine callBack = engine as ICallBackOnAddEngine;

            if (callBack != null) callBack.Ready();

            _engines.Add(engine);
        }

        public void BuildNode(INode node)
        {
            lock (_nodes) _nodes.Add(node);

            foreach (INodesEngine engine in AcceptingEngines(node)) engine.Add(node);
        }

        public void RemoveNode(INode node)
        {
            foreach (INodesEngine engine in AcceptingEngines(node)) engine.Remove(node);

            lock (_nodes) _nodes.Remove(node);
        }

        public bool TryQueryNode<T>(int ID, out T node)
        {
            lock (_nodes)
            {
                foreach (INode candidate in _nodes)
                {
                    if (candidate.ID == ID && candidate is T)
                    {
                        node = (T) candidate;

                        return true;
                    }
                }
            }

            node = default(T);

            return false;
        }

        public FasterList<T> QueryNodes<T>()
        {
            FasterList<T> nodes = new FasterList<T>();

            lock (_nodes)
            {
                foreach (INode candidate in _nodes)
                {
                    if (candidate is T) nodes.Add((T) candidate);
                }
            }

            return nodes;
        }

        private IEnumerable<INodesEngine> AcceptingEngines(INode node)
        {
            return _engines.FindAll(engine => Array.IndexOf(engine.AcceptedNodes(), node.GetType()) >= 0);
        }
    }

    /// <summary>
    /// A value that, when set, calls each listener with its sender's ID and the new value.
    /// </summary>
    public sealed class DispatchOnSet<T>
    {
        private readonly int   _senderID;
        private Action<int, T> _listeners;
        private T              _value;

        public DispatchOnSet(int senderID)
        {
            _senderID = senderID;
        }

        public T value
        {
            get { return _value; }
            set
            {
                _value = value;

                Action<int, T> listeners = _listeners;

                if (listeners != null) listeners(_senderID, value);
            }
        }

        public void NotifyOnValueSet(Action<int, T> action)
        {
            _listeners += action;
        }

        public void StopNotify(Action<int, T> action)
        {
            _listeners -= action;
        }
    }
}
