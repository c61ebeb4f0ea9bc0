// Replacement for the SkinnedModel library (outside code that cannot be had), written from its callers: skinning data and a player that plays a clip's keyframes into bone, world and skin transforms.
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace SkinnedModel
{
    public class Keyframe
    {
        public Keyframe(int bone, TimeSpan time, Matrix transform)
        {
            Bone = bone;
            Time = time;
            Transform = transform;
        }

        public int Bone { get; private set; }
        public TimeSpan Time { get; private set; }
        public Matrix Transform { get; private set; }
    }

    public class AnimationClip
    {
        // Keyframes are sorted by time.
        public AnimationClip(TimeSpan duration, List<Keyframe> keyframes)
        {
            Duration = duration;
            Keyframes = keyframes;
        }

        public TimeSpan Duration { get; private set; }
        public List<Keyframe> Keyframes { get; private set; }
    }

    public class SkinningData
    {
        public SkinningData(IDictionary<string, AnimationClip> animationClips, List<Matrix> bindPose, List<Matrix> inverseBindPose, List<int> skeletonHierarchy)
        {
            AnimationClips = animationClips;
            BindPose = bindPose;
            InverseBindPose = inverseBindPose;
            SkeletonHierarchy = skeletonHierarchy;
        }

        public IDictionary<string, AnimationClip> AnimationClips { get; private set; }
        public List<Matrix> BindPose { get; private set; }
        public List<Matrix> InverseBindPose { get; private set; }
        // Parent index of each bone, -1 for the root.
        public List<int> SkeletonHierarchy { get; private set; }

        // What a placeholder model carries: one identity bone and an empty one-second clip "Take 001".
        internal static SkinningData CreatePlaceholder()
        {
            Dictionary<string, AnimationClip> clips = new Dictionary<string, AnimationClip>();
            clips["Take 001"] = new AnimationClip(TimeSpan.FromSeconds(1), new List<Keyframe>());
            return new SkinningData(clips,
                new List<Matrix> { Matrix.Identity },
                new List<Matrix> { Matrix.Identity },
                new List<int> { -1 });
        }
    }

    public class AnimationPlayer
    {
        private readonly SkinningData skinningData;
        private readonly Matrix[] boneTransforms;
        private readonly Matrix[] worldTransforms;
        private readonly Matrix[] skinTransforms;
        private AnimationClip currentClip;
        private TimeSpan currentTime;
        private int currentKeyframe;

        public AnimationPlayer(SkinningData skinningData)
        {
            this.skinningData = skinningData;
            int count = skinningData.BindPose.Count;
            boneTransforms = new Matrix[count];
            worldTransforms = new Matrix[count];
            skinTransforms = new Matrix[count];
        }

        public AnimationClip CurrentClip
        {
            get { return currentClip; }
        }

        public TimeSpan CurrentTime
        {
            get { return currentTime; }
        }

        public void StartClip(AnimationClip clip)
        {
            currentClip = clip;
            currentTime = TimeSpan.Zero;
            currentKeyframe = 0;
            skinningData.BindPose.CopyTo(boneTransforms, 0);
        }

        public void Update(TimeSpan time, bool relativeToCurrentTime, Matrix rootTransform)
        {
            UpdateBoneTransforms(time, relativeToCurrentTime);
            UpdateWorldTransforms(rootTransform);
            UpdateSkinTransforms();
        }

        public Matrix[] GetBoneTransforms()
        {
            return boneTransforms;
        }

        public Matrix[] GetWorldTransforms()
        {
            return worldTransforms;
        }

        public Matrix[] GetSkinTransforms()
        {
            return skinTransforms;
        }

        private void UpdateBoneTransforms(TimeSpan time, bool relativeToCurrentTime)
        {
            if (currentClip == null)
                throw new InvalidOperationException("AnimationPlayer.Update was called before StartClip");

            long ticks = time.Ticks;
            if (relativeToCurrentTime)
                ticks += currentTime.Ticks;

            // Loops past the clip's duration (and before its start).
            long duration = currentClip.Duration.Ticks;
            // This stub wraps every time into the clip, absolute and negative ones included, and a
            // duration of zero or less gives 0. The XNA Skinned Model sample's player wraps only
            // relative times, by subtracting the duration, and throws ArgumentOutOfRangeException
            // for a time below zero or at or past the duration.
            long wrapped = duration > 0 ? ((ticks % duration) + duration) % duration : 0;
            time = TimeSpan.FromTicks(wrapped);

            // Looping back starts again from the bind pose.
            if (time < currentTime || ticks < 0 || ticks >= duration)
            {
                currentKeyframe = 0;
                skinningData.BindPose.CopyTo(boneTransforms, 0);
            }
            currentTime = time;

            List<Keyframe> keyframes = currentClip.Keyframes;
            while (currentKeyframe < keyframes.Count && keyframes[currentKeyframe].Time <= currentTime)
            {
                Keyframe keyframe = keyframes[currentKeyframe];
                boneTransforms[keyframe.Bone] = keyframe.Transform;
                currentKeyframe++;
            }
        }

        private void UpdateWorldTransforms(Matrix rootTransform)
        {
            for (int bone = 0; bone < worldTransforms.Length; bone++)
            {
                int parent = skinningData.SkeletonHierarchy[bone];
                if (parent < 0)
                    worldTransforms[bone] = boneTransforms[bone] * rootTransform;
                else
                    worldTransforms[bone] = boneTransforms[bone] * worldTransforms[parent];
            }
        }

        private void UpdateSkinTransforms()
        {
            for (int bone = 0; bone < skinTransforms.Length; bone++)
                skinTransforms[bone] = skinningData.InverseBindPose[bone] * worldTransforms[bone];
        }
    }
}
