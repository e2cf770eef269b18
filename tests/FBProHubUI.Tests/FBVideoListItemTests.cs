/*
 * Tests the texts a hub tile shows for a recording or project, built from a record with a fixed
 * size, rate and length and a date some days back. The age wording is checked at the edges of its
 * ranges, and projects are dated by last access. A tile without a record gives empty texts and
 * equals any other such tile.
 */
using FBProHubUI.Data;
using FBUtils;
using System;
using Xunit;

namespace FBProHubUI.Tests
{
    /// <summary>The tile texts of a recording or project (no WPF type is loaded by these getters).</summary>
    public class FBVideoListItemTests
    {
        /// <summary>
        /// Creation and last access get the same date, and the item counts as a project exactly
        /// when a project path is given.
        /// </summary>
        static FBVideoListItem Item(int daysAgo, string projectPath = null)
        {
            DateTime date = DateTime.Now.AddDays(-daysAgo);
            return new FBVideoListItem(null, new FBRecordInfo("movie.mp4") { CreationTime = date, LastAccessTime = date, ProjectPath = projectPath,
                Width = 1920, Height = 1080, FPS = 29.97, Duration = 75 }, projectPath != null);
        }

        [Fact]
        public void TileShowsDateSizeRateAndLength()
        {
            FBVideoListItem item = Item(0);

            Assert.Equal("Created Today", item.InfoStr);
            Assert.Equal("1920x1080", item.DimensionsStr);
            // 29.97 is shown as 29, so the rate is truncated, and 75 seconds read as 01:15.
            Assert.Equal("29 fps", item.FpsStr);
            Assert.Equal("01:15", item.DurationStr);
        }

        /// <summary>
        /// 13 days still read one week and 34 days read 4 weeks, so partial units are dropped; 35
        /// days is the first count to read one month.
        /// </summary>
        [Theory]
        [InlineData(1, "Created one day ago")]
        [InlineData(7, "Created 7 days ago")]
        [InlineData(13, "Created one week ago")]
        [InlineData(34, "Created 4 weeks ago")]
        [InlineData(35, "Created one month ago")]
        [InlineData(70, "Created 2 months ago")]
        [InlineData(400, "Created one year ago")]
        [InlineData(1100, "Created 3 years ago")]
        public void AgeIsWordedByItsRange(int daysAgo, string expected)
        {
            Assert.Equal(expected, Item(daysAgo).InfoStr);
        }

        [Fact]
        public void EditedProjectIsDatedByLastEditAndNeverNew()
        {
            FBVideoListItem item = Item(3, "project.fbp");
            // New is set on the record, yet a project item still reports New as false.
            item.RecordInfo.New = true;
            item.RecordInfo.CreationTime = DateTime.Now.AddDays(-100);

            Assert.Equal("Edited 3 days ago", item.InfoStr);
            Assert.False(item.New);
        }

        [Fact]
        public void PlaceholderTileHasNoTextsAndEqualsAnotherPlaceholder()
        {
            var placeholder = new FBVideoListItem(null, null, false);

            Assert.Equal("", placeholder.InfoStr);
            Assert.Equal("", placeholder.DimensionsStr);
            Assert.Null(placeholder.Title);
            Assert.Equal(placeholder, new FBVideoListItem(null, null, true));
            Assert.NotEqual(placeholder, Item(0));
        }
    }
}
