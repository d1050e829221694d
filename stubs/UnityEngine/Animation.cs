// Stand-in of the engine's animation and audio parts (UnityEngine, UnityEngine.Audio): an
// Animator holds its controller, speed and the state the caller puts it in; clips
// hold their events. Nothing is evaluated or played.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class AnimationEvent
    {
        public string functionName = "";
    }

    public class AnimationClip : Object
    {
        public AnimationEvent[] events { get; set; } = Array.Empty<AnimationEvent>();
    }

    public class RuntimeAnimatorController : Object
    {
        public List<AnimationClip> Clips = new();
        public AnimationClip[] animationClips => Clips.ToArray();
    }

    public struct AnimatorStateInfo
    {
        public int fullPathHash { get; set; }
        public int tagHash { get; set; }
    }

    public struct AnimatorClipInfo
    {
        public AnimationClip clip { get; set; }
        public float weight { get; set; }
    }

    public class Animator : Behaviour
    {
        [SerializeField] private Transform?[] _bones = new Transform?[(int)HumanBodyBones.RightHand + 1]; // copied (and remapped) by Instantiate, as the avatar's bones are

        public RuntimeAnimatorController? runtimeAnimatorController { get; set; }
        public float speed { get; set; } = 1f;
        public bool isHuman { get; set; } = true;
        public int layerCount { get; set; } = 1;

        /// <summary>The state each layer is in, its next state while in transition, and the clips it plays: set by the caller.</summary>
        public AnimatorStateInfo[] CurrentState = new AnimatorStateInfo[4];
        public AnimatorStateInfo?[] NextState = new AnimatorStateInfo?[4];
        public List<AnimatorClipInfo> CurrentClips = new();

        public static int StringToHash(string name)
        {
            unchecked
            {
                int h = (int)2166136261;
                foreach (char c in name) h = (h ^ c) * 16777619;
                return h;
            }
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer) => CurrentState[layer];
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layer) => NextState[layer] ?? default;
        public bool IsInTransition(int layer) => NextState[layer] != null;
        /// <summary>
        /// The layer is ignored here, so every layer reports the same clips, unlike Unity, which
        /// returns the clips of the given layer.
        /// </summary>
        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layer) => CurrentClips.ToArray();

        /// <summary>
        /// The state changes at once in this stub, with duration and offset ignored and no
        /// transition left afterwards, unlike Unity, which blends into the state over the given
        /// time while IsInTransition stays true.
        /// </summary>
        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer)
        {
            CurrentState[layer] = new AnimatorStateInfo { fullPathHash = stateHashName };
            NextState[layer] = null;
        }

        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer, float fixedTimeOffset) =>
            CrossFadeInFixedTime(stateHashName, fixedTransitionDuration, layer);

        public void SetBoneTransform(HumanBodyBones bone, Transform t) => _bones[(int)bone] = t;
        public Transform? GetBoneTransform(HumanBodyBones bone) => _bones[(int)bone] is { } t && t != null ? t : null;

        /// <summary>
        /// These parameter setters store nothing in this stub, and SetTrigger ignores its name,
        /// unlike Unity, where they set the controller's parameters.
        /// </summary>
        public void SetFloat(int id, float value) { }
        public void SetFloat(string name, float value) => SetFloat(StringToHash(name), value);
        public void SetInteger(int id, int value) { }
        public void SetInteger(string name, int value) => SetInteger(StringToHash(name), value);
        public void SetBool(int id, bool value) { }
        public void SetBool(string name, bool value) => SetBool(StringToHash(name), value);
        public void SetTrigger(string name) { }
    }

    public class AudioSource : Behaviour
    {
        public Audio.AudioMixerGroup? outputAudioMixerGroup { get; set; }
        public float volume { get; set; } = 1f;
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        public readonly List<AudioMixerGroup> Groups = new();

        public AudioMixerGroup AddGroup(string name)
        {
            var group = new AudioMixerGroup { name = name, audioMixer = this };
            Groups.Add(group);
            return group;
        }

        /// <summary>Groups whose name contains the sub-path ("Master" matches every group when the path is the root).</summary>
        public AudioMixerGroup[] FindMatchingGroups(string subPath) =>
            Groups.Where(g => string.IsNullOrEmpty(subPath) || g.name.IndexOf(subPath, StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
    }

    public class AudioMixerGroup : Object
    {
        public AudioMixer audioMixer { get; set; } = null!;
    }
}
