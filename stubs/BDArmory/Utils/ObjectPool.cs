// Stand-in for BDArmory's ObjectPool: copies of one template GameObject, reused once they go inactive.
using System.Collections.Generic;
using UnityEngine;

namespace BDArmory.Utils
{
    public partial class ObjectPool : MonoBehaviour
    {
        public GameObject poolObject;
        public List<GameObject> pool;

        /// <summary>A pool of copies of an inactive template; the pool and the template live on the pool's own object.</summary>
        public static ObjectPool CreateObjectPool(GameObject template, string name)
        {
            var holder = new GameObject("ObjectPool " + name);
            var op = holder.AddComponent<ObjectPool>();
            template.SetActive(false);
            template.transform.SetParent(holder.transform, false);
            op.poolObject = template;
            op.pool = new List<GameObject>();
            return op;
        }

        /// <summary>An inactive copy, made anew when every copy is in use; the caller places and activates it.</summary>
        public GameObject GetPooledObject()
        {
            foreach (GameObject go in pool)
                if (go != null && !go.activeSelf) return go;
            GameObject copy = Instantiate(poolObject);
            copy.SetActive(false);
            pool.Add(copy);
            return copy;
        }
    }
}
