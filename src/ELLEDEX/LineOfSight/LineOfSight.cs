using System;
using System.Linq;
using ELLEDEX.Entities;
using LB_Utility.Singletons;
using UnityEngine;

namespace ELLEDEX.LineOfSight
{
    /// <summary>An object that reports when it comes into or out of the players' sight.</summary>
    public interface ILineOfSightObject
    {
        event Action<ILineOfSightObject, bool> OnLineOfSightVisibilityChanged;
        GameObject IGetParentGameObject();
    }

    public class LineOfSightManager : MonoBehaviourSingleton<LineOfSightManager>
    {
        [SerializeField] private float m_fSightRange = 10f;

        /// <summary>True when a player entity is within sight range of the object.</summary>
        public bool bIsObjectInPlayerLineOfSight(ILineOfSightObject _losObject)
        {
            Vector3 v3Position = _losObject.IGetParentGameObject().transform.position;
            return EntityManager.Instance.liActivePlayerEntities.Any(player =>
            {
                Vector3 v3Offset = player.transform.position - v3Position;
                return v3Offset.x * v3Offset.x + v3Offset.y * v3Offset.y + v3Offset.z * v3Offset.z <= m_fSightRange * m_fSightRange;
            });
        }
    }
}
