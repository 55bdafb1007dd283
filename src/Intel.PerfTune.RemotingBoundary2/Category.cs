/*
 * Serializable ICategory with a path and an optional order, both fixed at construction; the
 * one-argument constructor leaves Order null.
 */
using System;

namespace Intel.PerfTune.RemotingBoundary2
{
    [Serializable]
    public class Category : ICategory
    {
        public Category(string path)
            : this(path, null)
        {
        }

        public Category(string path, uint? order)
        {
            Path = path;
            Order = order;
        }

        public string Path { get; private set; }

        /// <summary>
        /// Display order among categories, if any.
        /// </summary>
        public uint? Order { get; private set; }
    }
}
