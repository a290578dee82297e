/*
 * Holds the map scene's flats grouped by week, each week with the CanvasFader that reveals it and
 * each flat with its ID and button. FlatChapterManager asks for one week through PrepareWeek,
 * which fades that week in. It asks for the final week through PrepareFinalWeek, which gathers the
 * acquired flats from every week and moves their buttons under the final week's fader. Both return
 * Flat records so the caller can wire the buttons. Start disables the component when fewer weeks
 * are assigned than FlatID.Week defines.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using DG.Tweening;
using Yarn.Unity;

public class FlatsMapManager : MonoBehaviour
{
    [Serializable]
    public class Week
    {
        [SerializeField] private FlatID.Week _weekID;
        [SerializeField] private CanvasFader _canvasFader;
        [SerializeField] private List<Flat> _flats;

        public FlatID.Week WeekID { get { return _weekID; } }
        public CanvasFader CanvasFader { get { return _canvasFader; } }
        public List<Flat> Flats { get { return _flats; } }
    }

    /// <summary>
    /// Script-record for what flats
    /// </summary>
    [Serializable]
    public class Flat
    {
        [SerializeField] private FlatID.ID _ID; public FlatID.ID ID { get { return _ID; } }
        [SerializeField] private ExpandableApartmentButton _flatButton; public ExpandableApartmentButton FlatButton { get { return _flatButton; } }
    }

    [Header("Flats separated into weeks")]
    [SerializeField] private List<Week> _weeks;

    public void Start()
    {
        if (!CheckSetup())
        {
            enabled = false;
        }
    }

    private bool CheckSetup()
    {
        // Check if the weeks are registered correctly
        Array weeks = Enum.GetValues(typeof(FlatID.Week));

        // Only too few entries fail; extra or duplicate weeks pass this check.
        if (_weeks.Count < weeks.Length)
        {
            ConDebug.LogError($"FlatsMapManager: Incorrect number of weeks, the script FlatID defines {weeks.Length} weeks. This object has {_weeks.Count} weeks assigned.");
            return false;
        }

        foreach (var week in weeks)
        {
        }

        return true;
    }

    /// <summary>
    /// Fades in the week that is being switched to.
    /// </summary>
    /// <param name="weekID"></param>

    public async YarnTask<List<Flat>> PrepareWeek(FlatID.Week weekID)
    {
        // Find returns the first matching week, so a duplicated week ID uses the earlier entry.
        Week week = _weeks.Find(x => x.WeekID == weekID);
        if (week == null)
        {
            ConDebug.LogError($"Couldn't find week {weekID}! This shouldn't happen.");
            return null;
        }

        await week.CanvasFader.FadeCanvasGroup(true);

        // Returns the serialized list itself, after the fade has finished.
        return week.Flats;
    }

    public async YarnTask<List<Flat>> PrepareFinalWeek(List<FlatID.ID> acquiredFlatIDs)
    {
        List<Flat> flats = null;

        // A null or empty acquired list returns null without touching the final week.
        if (acquiredFlatIDs != null && acquiredFlatIDs.Count > 0)
        {
            flats = new List<Flat>();

            // Final week is acquired flats, they belong to other weeks in manager:
            // find them all and reparent them to the final week
            Week finalWeek = _weeks.Find(x => x.WeekID == FlatID.Week.WeekFinal);
            if (finalWeek == null)
            {
                ConDebug.LogError($"FlatsMapManager doesnt have final week assigned.");
                return null;
            }

            foreach (FlatID.ID flatID in acquiredFlatIDs)
            {
                // Search manager
                foreach (Week week in _weeks)
                {
                    // Every week is searched, so a flat listed in two weeks is added twice and the
                    // count check below reports the mismatch.
                    Flat flat = week.Flats.Find(x => x.ID == flatID);

                    if (flat != null)
                    {
                        flats.Add(flat);

                    }
                }
            }

            // Check if we found them all
            if (flats.Count != acquiredFlatIDs.Count) ConDebug.LogError($"Wrong amount of flats found, saved acquired flats: {acquiredFlatIDs.Count}, found {flats.Count} flats.");

            // Reparent to the final week
            foreach (Flat flat in flats)
            {
                // Moving the button under the final week's fader means that fade reveals it,
                // whichever week it was authored in.
                flat.FlatButton.transform.SetParent(finalWeek.CanvasFader.transform);
            }

            // Fade in final week
            await finalWeek.CanvasFader.FadeCanvasGroup(true);

        }


        return flats;
    }
}
