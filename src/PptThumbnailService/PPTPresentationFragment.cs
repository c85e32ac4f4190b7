/*
 * Holds a downloaded slice of a presentation: the slide images as byte arrays, the index of the
 * first one, and the total slide count when the source reported it.
 */
using System.Collections.Generic;

namespace Microsoft.Skype.CallingApps.ServiceClients.PptThumbnailService
{
    public class PPTPresentationFragment
    {
        public int? TotalSlideCountInPresentation { get; }

        /// <summary>
        /// Zero when Slides is null, so callers can read a count without a null check.
        /// </summary>
        public int SlideCount => Slides?.Count ?? 0;

        public int StartingSlideIndex { get; }

        public IReadOnlyCollection<byte[]> Slides { get; }

        public PPTPresentationFragment(int? totalSlidesCountInPresentation, int startingSlideIndex, IReadOnlyCollection<byte[]> slides)
        {
            TotalSlideCountInPresentation = totalSlidesCountInPresentation;
            StartingSlideIndex = startingSlideIndex;
            Slides = slides;
        }
    }
}
