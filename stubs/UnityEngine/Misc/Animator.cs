// Stand-in for UnityEngine's Animator: root motion flag and triggers kept; bones are the child transforms named after them.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum HumanBodyBones
    {
        Hips = 0,
        LeftUpperLeg = 1,
        RightUpperLeg = 2,
        LeftLowerLeg = 3,
        RightLowerLeg = 4,
        LeftFoot = 5,
        RightFoot = 6,
        Spine = 7,
        Chest = 8,
        Neck = 9,
        Head = 10,
        LeftShoulder = 11,
        RightShoulder = 12,
        LeftUpperArm = 13,
        RightUpperArm = 14,
        LeftLowerArm = 15,
        RightLowerArm = 16,
        LeftHand = 17,
        RightHand = 18
    }

    public class Animator : Behaviour
    {
        private readonly List<string> pending = new List<string>();

        public bool applyRootMotion { get; set; }

        /// <summary>
        /// This counts as human when any descendant is named Hips, whereas Unity decides from the
        /// Avatar.
        /// </summary>
        public bool isHuman => FindBone(HumanBodyBones.Hips.ToString()) != null;

        public string[] triggers => pending.ToArray();

        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            return isHuman ? FindBone(humanBoneId.ToString()) : null;
        }

        /// <summary>
        /// The trigger is only recorded in triggers; nothing is animated.
        /// </summary>
        public void SetTrigger(string name)
        {
            pending.Add(name);
        }

        private Transform FindBone(string bone)
        {
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
            {
                if (t.gameObject.name == bone)
                {
                    return t;
                }
            }
            return null;
        }
    }
}
