// Stand-in for Unity's UnityEngine.CoreModule (Ray), written here from the game's callers; not the maker's code.
using System;

namespace UnityEngine
{
    /// <summary>A half-line from origin along a unit direction.</summary>
    [Serializable]
    public struct Ray
    {
        Vector3 m_Origin;
        Vector3 m_Direction;

        public Ray(Vector3 origin, Vector3 direction)
        {
            m_Origin = origin;
            m_Direction = direction.normalized;
        }

        public Vector3 origin => m_Origin;
        public Vector3 direction => m_Direction;
    }
}
