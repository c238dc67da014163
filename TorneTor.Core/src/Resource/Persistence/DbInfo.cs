/*
 * An immutable value with value equality that holds a page size, page count and free-list count.
 * It is built through the three-argument constructor and unpacked in the same order through
 * Deconstruct.
 */
using System;

namespace TorneTor.Resource.Persistence
{
    public readonly record struct DbInfo : IEquatable<DbInfo>
    {
        public DbInfo(long PageSize, long PageCount, long FreeListCount)
        {
            this.PageSize = PageSize;
            this.PageCount = PageCount;
            this.FreeListCount = FreeListCount;
        }

        public long PageSize { get; init; }
        public long PageCount { get; init; }
        public long FreeListCount { get; init; }

        /// <summary>
        /// The output order matches the constructor, so `var (size, count, free) = info` gives
        /// PageSize, PageCount and FreeListCount.
        /// </summary>
        public void Deconstruct(out long PageSize, out long PageCount, out long FreeListCount)
        {
            PageSize = this.PageSize;
            PageCount = this.PageCount;
            FreeListCount = this.FreeListCount;
        }
    }
}
