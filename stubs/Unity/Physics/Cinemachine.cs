// Stand-in for Cinemachine, written for this project (not Cinemachine's code).
using UnityEngine;

namespace Cinemachine
{
    /// <summary>A virtual camera: what the main camera should look at.</summary>
    public class CinemachineVirtualCameraBase : MonoBehaviour
    {
        private Transform followValue;
        private Transform lookAtValue;

        public CinemachineVirtualCameraBase()
        {
            PhysicsWorld.virtualCameras.Add(this);
        }

        public Transform Follow
        {
            get { return followValue; }
            set { followValue = value; }
        }

        public Transform LookAt
        {
            get { return lookAtValue; }
            set { lookAtValue = value; }
        }
    }

    /// <summary>
    /// After every LateUpdate the live virtual camera puts itself and the main camera on the X/Y
    /// of its Follow target (each keeps its Z), as the camera brain would with no damping.
    /// Its pipeline parts (the noise) are components on its object or its children.
    /// </summary>
    public class CinemachineVirtualCamera : CinemachineVirtualCameraBase
    {
        public T GetCinemachineComponent<T>() where T : Component
        {
            return GetComponentInChildren<T>(true);
        }
    }

    /// <summary>Noise: its gains are stored; the camera is not shaken by them.</summary>
    public class CinemachineBasicMultiChannelPerlin : MonoBehaviour
    {
        public float m_AmplitudeGain = 1f;
        public float m_FrequencyGain = 1f;
    }
}
