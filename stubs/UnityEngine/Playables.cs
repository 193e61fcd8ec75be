// Stands in for the Unity engine (UnityEngine.Playables, UnityEngine.Animations): playable graphs that keep their nodes, times and weights.
using System;
using System.Collections.Generic;

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode
    {
        DSPClock = 0,
        GameTime = 1,
        UnscaledGameTime = 2,
        Manual = 3,
    }

    public interface IPlayable
    {
        PlayableHandle GetHandle();
    }

    internal sealed class PlayableNode
    {
        public GraphData graph;
        public double time;
        public double duration = double.MaxValue;
        public float[] weights = new float[0];
        public PlayableNode[] inputs = new PlayableNode[0];
        public AnimationClip clip;
        public bool footIK = true;
        public bool playableIK;
        public bool valid => !graph.destroyed;
    }

    internal sealed class GraphData
    {
        public string name;
        public bool destroyed;
        public bool playing;
        public DirectorUpdateMode mode = DirectorUpdateMode.GameTime;
        public readonly List<PlayableNode> nodes = new List<PlayableNode>();
    }

    public struct PlayableHandle
    {
        internal PlayableNode m_Node;
        internal bool IsValid() => m_Node != null && m_Node.valid;
    }

    public struct PlayableGraph
    {
        internal GraphData m_Data;

        public static PlayableGraph Create(string name) => new PlayableGraph { m_Data = new GraphData { name = name } };

        public bool IsValid() => m_Data != null && !m_Data.destroyed;
        public bool IsPlaying() => IsValid() && m_Data.playing;
        public void Play() => m_Data.playing = true;
        public void SetTimeUpdateMode(DirectorUpdateMode value) => m_Data.mode = value;

        public void Evaluate(float deltaTime = 0f)
        {
            // Every node gets the delta added to its time, whether or not it is connected, and
            // nothing is written to an animator, unlike Unity, which samples the graph into its
            // outputs.
            foreach (PlayableNode n in m_Data.nodes) n.time += deltaTime;
        }

        public void Destroy()
        {
            if (m_Data != null) m_Data.destroyed = true;
        }

        /// <summary>
        /// The source output port is ignored in this stub, while Unity connects from that port.
        /// </summary>
        public bool Connect<U, V>(U source, int sourceOutputPort, V destination, int destinationInputPort)
            where U : struct, IPlayable
            where V : struct, IPlayable
        {
            PlayableNode dst = destination.GetHandle().m_Node;
            if (dst == null || destinationInputPort < 0 || destinationInputPort >= dst.inputs.Length) return false;
            dst.inputs[destinationInputPort] = source.GetHandle().m_Node;
            return true;
        }

        internal PlayableNode AddNode(int inputCount)
        {
            var node = new PlayableNode { graph = m_Data, inputs = new PlayableNode[inputCount], weights = new float[inputCount] };
            m_Data.nodes.Add(node);
            return node;
        }
    }
}

namespace UnityEngine.Animations
{
    using UnityEngine.Playables;

    public struct AnimationClipPlayable : IPlayable
    {
        private PlayableHandle m_Handle;

        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip)
        {
            PlayableNode node = graph.AddNode(0);
            node.clip = clip;
            return new AnimationClipPlayable { m_Handle = new PlayableHandle { m_Node = node } };
        }

        public PlayableHandle GetHandle() => m_Handle;
        public bool IsValid() => m_Handle.IsValid();
        public void SetApplyFootIK(bool value) => m_Handle.m_Node.footIK = value;
        public void SetApplyPlayableIK(bool value) => m_Handle.m_Node.playableIK = value;
        public void SetTime(double value) => m_Handle.m_Node.time = value;
        public void SetDuration(double value) => m_Handle.m_Node.duration = value;
    }

    public struct AnimationMixerPlayable : IPlayable
    {
        private PlayableHandle m_Handle;

        public static AnimationMixerPlayable Create(PlayableGraph graph, int inputCount = 0)
            => new AnimationMixerPlayable { m_Handle = new PlayableHandle { m_Node = graph.AddNode(inputCount) } };

        public PlayableHandle GetHandle() => m_Handle;
        public bool IsValid() => m_Handle.IsValid();
        public void SetInputWeight(int inputIndex, float weight) => m_Handle.m_Node.weights[inputIndex] = weight;
    }

    public struct AnimationPlayableOutput
    {
        private PlayableNode m_Source;

        /// <summary>
        /// The returned output is tied to neither the graph nor the animator, and its name is
        /// dropped, unlike Unity, where the output belongs to the graph and drives that animator.
        /// </summary>
        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target) => new AnimationPlayableOutput();

        public void SetSourcePlayable<U>(U value) where U : struct, IPlayable => m_Source = value.GetHandle().m_Node;
    }

    public static class AnimationPlayableUtilities
    {
        // A graph of one clip playing into the animator's output.
        public static AnimationClipPlayable PlayClip(Animator animator, AnimationClip clip, out PlayableGraph graph)
        {
            graph = PlayableGraph.Create(clip != null ? clip.name : "");
            AnimationClipPlayable playable = AnimationClipPlayable.Create(graph, clip);
            AnimationPlayableOutput output = AnimationPlayableOutput.Create(graph, "AnimationClip", animator);
            output.SetSourcePlayable(playable);
            graph.Play();
            return playable;
        }
    }
}
