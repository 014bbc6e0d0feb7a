/*
 * Serializable per-villager record of index, step, acceptance flag and progress.
 */
using System;
using UnityEngine;

namespace MecaBestias
{
    [Serializable]
    public class VillagerState
    {
        public int index;
        public int step;
        public bool accepted;
        public int progress;
    }
}
