/*
 * Picks which feature announcements to show from a fixed table of named entries. Each entry
 * carries the version that introduced it and a list of string keys. The constructor fills one list
 * with the entries for the running assembly's major and minor version. It fills a second list with
 * the entries since the previous version, but only after an upgrade whose stored last-run version
 * parses. The WhatsNewInRelease and WhatsNewSinceRelease extensions do the matching.
 */
using Gardezo.Platform;
using System;
using System.Collections.Generic;

using Gardezo.UnifyShared.Models;
using Gardezo.UnifyShared.Enums;

namespace Gardezo.UnifyShared
{
    public class WhatsNewManager
    {
        static readonly List<WhatsNewModel> All = new List<WhatsNewModel>()
        {
            new WhatsNewModel("TraceMath", new Version(1,6,0),
                new string[]
                {
                    "featureTraceMath"
                }),

            new WhatsNewModel("EditReportPlots", new Version(1,6,0),
                new string[]
                {
                    "featureEditReportPlots"
        }),
            new WhatsNewModel("WhatsNew_LimitDialogChanges", new Version(2,4,0),
                new string[]
                {
                    "whatsnewLimitsDialog1",
                    "whatsnewLimitsDialog2",
                    "whatsnewLimitsDialog3",
                    "whatsnewLimitsDialog4"
                }),
            new WhatsNewModel("PIMFinder", new Version(2,5,0),
                new string[]
                {
                    "whatsnewPIMFinder"
                }),
            new WhatsNewModel("AceForRtf", new Version(2,7,0),
                new string[]
                {
                    "whatsnewAceForRtf"
                }),
        };

        public List<WhatsNewModel> WhatsNewInThisRelease { get; } = new List<WhatsNewModel>();
        public List<WhatsNewModel> WhatsNewAndUnseen { get; } = new List<WhatsNewModel>();

        public WhatsNewManager(ConfigurationManager configurationManager)
        {
            // Build and revision are dropped, and only Major and Minor are passed on as unsigned
            // values.
            Version version = SoftwareInfo.Assembly.GetName().Version;
            WhatsNewInThisRelease.AddRange(All.WhatsNewInRelease((uint)version.Major, (uint)version.Minor));

            // Any other version change, or a stored version that fails to parse, leaves
            // WhatsNewAndUnseen empty.
            if (configurationManager.AppState.VersionChange == VersionChange.Upgrade &&
                Version.TryParse(configurationManager.AppState.LastRunVersion, out Version previousVersion))
            {
                WhatsNewAndUnseen.AddRange(All.WhatsNewSinceRelease((uint)previousVersion.Major, (uint)previousVersion.Minor));
            }
        }
    }
}
