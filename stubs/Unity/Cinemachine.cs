// Stand-in for Cinemachine (not available here): virtual cameras and their pipeline stages, run plainly for the brain.
using System.Linq;
using UnityEngine;

namespace Cinemachine
{
    public static class CinemachineCore
    {
        public enum Stage { Body, Aim, Noise, Finalize }
    }

    public struct LensSettings
    {
        public float FieldOfView;
    }

    public struct CameraState
    {
        public LensSettings Lens;
        public Vector3 RawPosition;
        public Quaternion RawOrientation;
    }

    public abstract class CinemachineVirtualCameraBase : MonoBehaviour
    {
        public int m_Priority = 10;
        public int Priority { get => m_Priority; set => m_Priority = value; }
        public virtual Transform LookAt { get; set; }
        public virtual Transform Follow { get; set; }
        public string Name => name;
    }

    /// <summary>Holds its pipeline stages on a hidden child with a CinemachinePipeline, as Cinemachine does.</summary>
    public class CinemachineVirtualCamera : CinemachineVirtualCameraBase
    {
        public LensSettings m_Lens = new LensSettings { FieldOfView = 40f };
        public Transform m_LookAt, m_Follow;
        public override Transform LookAt { get => m_LookAt; set => m_LookAt = value; }
        public override Transform Follow { get => m_Follow; set => m_Follow = value; }

        private CinemachinePipeline Pipeline(bool create)
        {
            foreach (Transform child in transform)
            {
                var found = child.GetComponent<CinemachinePipeline>();
                if (found != null) return found;
            }
            if (!create) return null;
            var holder = new GameObject("cm");
            holder.transform.SetParent(transform, false);
            return holder.AddComponent<CinemachinePipeline>();
        }

        /// <summary>
        /// Runs the pipeline for the brain: the body stage puts the camera at the follow offset (turned with the target
        /// unless in world space), the aim stage takes the target's rotation; the extensions see each stage. No damping here.
        /// </summary>
        internal CameraState UpdateState(float deltaTime)
        {
            var state = new CameraState { Lens = m_Lens, RawPosition = transform.position, RawOrientation = transform.rotation };
            var extensions = GetComponents<CinemachineExtension>().Where(e => e.enabled).ToList();
            foreach (CinemachineCore.Stage stage in System.Enum.GetValues(typeof(CinemachineCore.Stage)))
            {
                var body = GetCinemachineComponent<CinemachineTransposer>();
                if (stage == CinemachineCore.Stage.Body && body != null && Follow != null)
                    state.RawPosition = Follow.position + (body.m_BindingMode == CinemachineTransposer.BindingMode.WorldSpace
                        ? body.m_FollowOffset : Follow.rotation * body.m_FollowOffset);
                if (stage == CinemachineCore.Stage.Aim && GetCinemachineComponent<CinemachineSameAsFollowTarget>() != null && Follow != null)
                    state.RawOrientation = Follow.rotation;
                foreach (var extension in extensions) extension.InvokePostPipelineStageCallback(this, stage, ref state, deltaTime);
            }
            return state;
        }

        public T GetCinemachineComponent<T>() where T : CinemachineComponentBase => Pipeline(false)?.GetComponent<T>();

        /// <summary>Adds the stage to the pipeline, replacing the component that held the same stage.</summary>
        public T AddCinemachineComponent<T>() where T : CinemachineComponentBase
        {
            var pipeline = Pipeline(true);
            var added = pipeline.gameObject.AddComponent<T>();
            foreach (var existing in pipeline.GetComponents<CinemachineComponentBase>())
                if (existing != added && existing.Stage == added.Stage) Object.DestroyImmediate(existing);
            return added;
        }
    }

    public sealed class CinemachinePipeline : MonoBehaviour { }

    public abstract class CinemachineComponentBase : MonoBehaviour
    {
        public abstract CinemachineCore.Stage Stage { get; }
    }

    public class CinemachineTransposer : CinemachineComponentBase
    {
        public enum BindingMode { LockToTargetOnAssign, LockToTargetWithWorldUp, LockToTargetNoRoll, LockToTarget, WorldSpace, SimpleFollowWithWorldUp }

        public BindingMode m_BindingMode = BindingMode.LockToTargetWithWorldUp;
        public Vector3 m_FollowOffset = new Vector3(0f, 0f, -10f);
        public float m_XDamping = 1f, m_YDamping = 1f, m_ZDamping = 1f;
        public float m_PitchDamping, m_YawDamping, m_RollDamping;
        public override CinemachineCore.Stage Stage => CinemachineCore.Stage.Body;
    }

    public class CinemachineSameAsFollowTarget : CinemachineComponentBase
    {
        public override CinemachineCore.Stage Stage => CinemachineCore.Stage.Aim;
    }

    /// <summary>A hook into a virtual camera's pipeline, called after each stage when the brain runs it.</summary>
    public abstract class CinemachineExtension : MonoBehaviour
    {
        public virtual void InvokePostPipelineStageCallback(CinemachineVirtualCameraBase vcam, CinemachineCore.Stage stage, ref CameraState state, float deltaTime) =>
            PostPipelineStageCallback(vcam, stage, ref state, deltaTime);

        protected abstract void PostPipelineStageCallback(CinemachineVirtualCameraBase vcam, CinemachineCore.Stage stage, ref CameraState state, float deltaTime);
    }
}
