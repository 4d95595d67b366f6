/*
 * Keeps the native windows of instruments layered by clipping or resetting their window regions
 * wherever instrument rectangles overlap. Area queries stab the instrument manager's X interval
 * tree, then a per-call Y interval tree, and can extend the hit set to instruments that overlap
 * those hits. GetZOrderList arranges the hits parent-before-children by order index, and Clip then
 * cuts from each windowed instrument the parts covered by instruments later in that list.
 * ApplyGlobalClip only resets regions and invalidates instead of clipping. Every layering entry
 * point is gated by a counter, and static members hold a brush bitmap pool and a grabber bitmap
 * shared by all instances.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Collections;
using System.Collections.Generic;

using torneTec.Visualization;
using torneTec.Visualization.Layouter;
using torneTec.Visualization.Interfaces;
using torneTec.VisDatatypes.Interfaces;

using torneTec.TransparentWin32;

namespace torneTec.Visualization.Layouter
{
    /// <summary>
    /// Subscribes to instrument manager, container window and red-border events in the constructor
    /// and detaches them in Dispose. Dispose must therefore run before the instance is dropped, or
    /// the event sources keep it reachable.
    /// </summary>
    public sealed class DrawingReviser : TopWindowElement, IDisposable
    {
        #region fields
        /// <summary>
        /// Read only in ApplyGlobalClipCallback; while true, the window regions returned by an
        /// asynchronous query are not reset.
        /// </summary>
        private bool m_AbortShow = false;
        /// <summary>
        /// Cleared by ApplyGlobalClipCallback once an asynchronous query has been ended.
        /// </summary>
        private bool m_ClipThreadStarted = false;
        /// <summary>
        /// Source of CheckedStateChangeFinished; its handler reruns ApplyGlobalClip over the whole
        /// container position.
        /// </summary>
        private IRedBorderInfoEvents m_RedBorderInfoEvents;
        /// <summary>
        /// Matches QueryWindowedInstruments(Rectangle), so an asynchronous call's EndInvoke yields
        /// the windowed instruments in the area.
        /// </summary>
        private delegate List<InstrumentCore> ApplyGlobalClipDelegate(Rectangle areaRect);

        /// <summary>
        /// Node of the tree GetZOrderList builds, with children keyed by order index. m_Instrument
        /// stays null for a placeholder created for a parent before (or without) that parent itself
        /// being inserted. Because this is a struct, a copy read from a SortedList must be written
        /// back after changing m_Instrument. Entries added to m_ItemList are seen by every copy,
        /// since the list is a shared reference.
        /// </summary>
        private struct SortedItemList
        {
            public SortedList<int, SortedItemList> m_ItemList;
            public InstrumentCore m_Instrument;
        }

        /// <summary>
        /// Cached grabber bitmap
        /// </summary>
        static private Bitmap m_GrabberBitmap = null;

        /// <summary>
        /// Static, so shared by all instances and keyed by rectangle value. The pool disposes its
        /// bitmaps in CleanupTimer_Tick and in Dispose.
        /// </summary>
        static private Dictionary<Rectangle, Bitmap> m_BrushBitmapPool = new Dictionary<Rectangle, Bitmap>();
        /*
         * Timer for Cleanup Bitmap Pool
         */
        static private Timer m_CleanupTimer = new Timer();

        /*
         * container for cached regions
         */
        Multimap<int, Region> m_GlobalClipRegions = new Multimap<int, Region>();

        private List<NativeInstrumentWindow> m_AffectedWindows = new List<NativeInstrumentWindow>();

        /// <summary>
        /// Compared against by findPred; whatever it holds at call time decides which windows
        /// match.
        /// </summary>
        private static InstrumentCore ownerInstrument = null;
        /// <summary>
        /// Nesting counter behind AllowApplyWindowLayering: each false set adds one, each true set
        /// removes one but never goes below zero. Example: false, false, true leaves 1, so layering
        /// is still blocked until one more true.
        /// </summary>
        private int m_NotAllowApplyWindowLayering = 0;

        /// <summary>
        /// Taken from the manager at construction and nulled in Dispose. It supplies the scroll
        /// offset, the window handle and the position used by the clip methods.
        /// </summary>
        private ContainerWindow m_ContainerWindow = null;
        #endregion fields

        #region methods
  
        #region interface 
        /// <summary>
        /// Runs ApplyGlobalClip on the calling thread with overlapRecursive false. bShow is not
        /// read, and the return value is always -1.
        /// </summary>
        internal int ApplyGlobalClipAsync(Rectangle areaRect, bool bShow)
        {
            ApplyGlobalClip(areaRect, false);
            return -1;
        }

        /// <summary>
        /// Handles the result of an asynchronous QueryWindowedInstruments call; the delegate must be
        /// passed as the async state. Regions are reset only if showing was not aborted, and the
        /// started flag is cleared afterwards.
        /// </summary>
        private void ApplyGlobalClipCallback(IAsyncResult ar)
        {
            ApplyGlobalClipDelegate globalClip = (ApplyGlobalClipDelegate)ar.AsyncState;
            // EndInvoke returns the list produced by the delegate, and an exception thrown inside
            // the query resurfaces at this call.
            List<InstrumentCore> instrListNiw = globalClip.EndInvoke(ar);

            if (!m_AbortShow)
            {
                ResetWindowRegions(instrListNiw);
            }
            m_ClipThreadStarted = false;
        }

        /// <summary>
        /// Only the first bitmap stored for a rectangle is kept. A later bitmap for the same
        /// rectangle is not added, so it stays with the caller and the pool never disposes it.
        /// </summary>
        public static void AddBitmap(Rectangle rect, Bitmap bmp)
        {
            if (m_BrushBitmapPool.ContainsKey(rect) == false)
                m_BrushBitmapPool.Add(rect, bmp);
        }

        /// <summary>
        /// Returns null on a miss. On a hit, stopping and starting the timer restarts its
        /// countdown, and also starts it if it was not running. Pooled bitmaps are thus cleared
        /// only one full interval after the latest hit.
        /// </summary>
        public static Bitmap GetBitmap(Rectangle rect)
        {
            Bitmap b = null;
            if (m_BrushBitmapPool.ContainsKey(rect))
            {
                m_BrushBitmapPool.TryGetValue(rect, out b);
                if (m_CleanupTimer != null)
                {
                    m_CleanupTimer.Stop();
                    m_CleanupTimer.Start();
                }
            }
            return b;
        }
        /// <summary>
        /// Built once and then cached. Later calls return the first bitmap whatever size they pass,
        /// and a zero width or height before the first build returns null. The gradient is light
        /// Control at the centre and ControlDarkDark at the rectangle's edge. FocusScales of 0.5
        /// make the centre colour span a box half the bitmap's size before it fades outward.
        /// </summary>
        public static Bitmap GetGrabberBitmap(Size size)
        {
            if (m_GrabberBitmap == null && size.Width != 0 && size.Height != 0)
            {
                m_GrabberBitmap = new Bitmap(size.Width, size.Height);
                GraphicsPath path = new GraphicsPath();
                Rectangle rect = new Rectangle(Point.Empty, size);
                path.AddRectangle(rect);

                Color centerColor = SystemColors.ControlDarkDark;
                Color surroundColor = SystemColors.Control;
                Color[] surroundColors = { centerColor };
                PathGradientBrush brush = new PathGradientBrush(path);
                brush.CenterColor = surroundColor;
                brush.SurroundColors = surroundColors;
                brush.FocusScales = new PointF(0.5f, 0.5f);

                Graphics gfx = Graphics.FromImage(m_GrabberBitmap);
                gfx.FillRectangle(brush, rect);
                gfx.Dispose();
            }
            return m_GrabberBitmap;
        }

        #endregion interface


        /// <summary>
        /// Disposes every pooled bitmap, including ones already handed out by GetBitmap, so callers
        /// must not keep a pooled bitmap across a tick.
        /// </summary>
        private void CleanupTimer_Tick(object sender, EventArgs e)
        {
            foreach (Bitmap bmp in m_BrushBitmapPool.Values)
            {
                bmp.Dispose();
            }
            m_BrushBitmapPool.Clear();
        }
        /// <summary>
        /// Sets a 600000 ms interval (ten minutes) and attaches the tick handler but does not start
        /// the timer; a GetBitmap hit starts it. A timer nulled by Dispose is recreated here first.
        /// </summary>
        private void SetUpCleanupTimer()
        {
            if (m_CleanupTimer == null)
                m_CleanupTimer = new Timer();
            m_CleanupTimer.Interval = 600000;
            m_CleanupTimer.Tick += new EventHandler(CleanupTimer_Tick);

        }

      
        #region Construction and Destruction
        public DrawingReviser(IInstrumentManager ic)
            :base(ic) {
            // Priority value passed to the TopWindowElement base.
            Priority = 500;
            m_ContainerWindow = (ContainerWindow)m_InstrContainer.ContainerWindow;
            // Manager events are attached only when the manager also implements
            // IInstrumentManagerEvents; otherwise creation and deletion go unobserved.
            IInstrumentManagerEvents events = ic as IInstrumentManagerEvents;

            if (events != null)
            {
                events.InstrumentCreated += new InstrumentCreatedEventHandler(InstrumentManager_InstrumentCreated);
                events.EndDeleting += new EventHandler(InstrumentManager_InstrumentDeleted);
            }

            if (m_ContainerWindow != null)
            {
                m_ContainerWindow.ContainerWindowCreatedEvent += new EventHandler(ContainerWindow_ContainerWindowCreatedEvent);
            }

            // The red-border component is used only if it also exposes IRedBorderInfoEvents;
            // otherwise no handler is attached.
            m_RedBorderInfoEvents = m_InstrContainer.GetComponent<IRedBorderInfo>() as IRedBorderInfoEvents;
            if (m_RedBorderInfoEvents != null)
            {
                m_RedBorderInfoEvents.CheckedStateChangeFinished += new BoolEventHandler(RedBorderInfoEvents_CheckedStateChangeFinished);
            }
        }

        /// <summary>
        /// Ignores the new checked state and resets the regions of all windowed instruments across
        /// the container's position, without recursive overlap. It needs m_ContainerWindow to be
        /// non-null.
        /// </summary>
        private void RedBorderInfoEvents_CheckedStateChangeFinished(bool enabled)
        {
            ApplyGlobalClip(m_ContainerWindow.Position,false);
        }

        /// <summary>
        /// Each handler is removed with a fresh delegate instance, which works because delegate
        /// removal matches on target and method. The bitmap pool, the grabber bitmap and the timer
        /// are static, so disposing one instance disposes them for every instance.
        /// </summary>
        public void Dispose()
        {
            IInstrumentManagerEvents events = m_InstrContainer;
            if (events != null)
            {
                events.InstrumentCreated -= new InstrumentCreatedEventHandler(InstrumentManager_InstrumentCreated);
                events.EndDeleting -= new EventHandler(InstrumentManager_InstrumentDeleted);
                events = null;
            }

            if (m_ContainerWindow != null)
            {
                m_ContainerWindow.ContainerWindowCreatedEvent -= new EventHandler(ContainerWindow_ContainerWindowCreatedEvent);
                m_ContainerWindow = null;
            }

            if (m_RedBorderInfoEvents != null)
            {
                m_RedBorderInfoEvents.CheckedStateChangeFinished -= new BoolEventHandler(RedBorderInfoEvents_CheckedStateChangeFinished);
                m_RedBorderInfoEvents = null;
            }
            // After this the manager reference is gone, so Enabled, the queries and the layering
            // methods cannot be used on a disposed instance.
            m_InstrContainer = null;
            foreach (Bitmap bmp in m_BrushBitmapPool.Values)
            {
                bmp.Dispose();
            }
            m_BrushBitmapPool.Clear();

            // Every cached clip region is disposed, and the map is set to null, so
            // GlobalClipRegions returns null afterwards.
            if (m_GlobalClipRegions != null)
            {
                foreach (Region gr in m_GlobalClipRegions.Values)
                {
                    gr.Dispose();
                }
                m_GlobalClipRegions.Clear();
                m_GlobalClipRegions = null;
            }
            if (m_GrabberBitmap != null)
            {
                m_GrabberBitmap.Dispose();
                m_GrabberBitmap = null;
            }

            if (m_CleanupTimer != null)
            {
                m_CleanupTimer.Stop();
                m_CleanupTimer.Dispose();
                // Once the timer is null, GetBitmap skips its restart until SetUpCleanupTimer
                // creates a new one.
                m_CleanupTimer = null;
            }
        }

        /// <summary>
        /// Does nothing when the container window is created; it is attached in the constructor and
        /// detached in Dispose.
        /// </summary>
        private void ContainerWindow_ContainerWindowCreatedEvent(object sender,EventArgs e)
        {
        }
        #endregion Construction and Destruction

        #region event handling
        /// <summary>
        /// Does nothing when an instrument is created or deletion ends.
        /// </summary>
        private void InstrumentManager_InstrumentCreated(object sender, IInstrumentCreatedEventArgs e)
        {
       }

        private void InstrumentManager_InstrumentDeleted(object sender, EventArgs e)
        {
            
        }
        #endregion event handling

        #region update clipping
        /// <summary>
        /// Has no body, so calling it changes no window rectangles.
        /// </summary>
        internal void UpdateWindowRects(InstrumentCore ic)
        {
        }
        #endregion

        #region Properties
        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="torneTec.Visualization.Layouter.TopWindowElement"/> is enabled.
        /// </summary>
        /// <value><c>true</c> if enabled; otherwise, <c>false</c>.</value>
        public override bool Enabled
        {
            get {return base.Enabled;}
            // Acts only on a real change. Disabling just stores the new value, while enabling
            // invalidates the container's transparent window so it repaints. The container is read
            // before base.Enabled changes.
            set
            {
                if(base.Enabled != value)
                {
                    ContainerWindow container;
                    container = (ContainerWindow)m_InstrContainer.ContainerWindow;
                    base.Enabled = value;
                    if(!value) return;
                    container.TransparentWindow.Invalidate();
                }
            }
        }
        #endregion Properties

        #region Drawing methods
        /// <summary>
        /// This method draws the element
        /// </summary>
        /// <param name="gfx"></param>
        public override void Draw(Graphics gfx)
        {
            // Adds no drawing of its own beyond the base element.
            base.Draw (gfx);
        }

        /// <summary>
        /// Matches a window owned by ownerInstrument or by a direct child of it; deeper descendants
        /// do not match. The owning instrument must be non-null. The signature fits a
        /// Predicate&lt;NativeInstrumentWindow&gt;.
        /// </summary>
        static private bool findPred(NativeInstrumentWindow niw)
        {
            bool bRetVal = false;
            if (niw.OwningInstrument == ownerInstrument || (niw.OwningInstrument.Parent != null && niw.OwningInstrument.Parent == ownerInstrument))
            {
                bRetVal = true;
            }
            return bRetVal;
        }

        /// <summary>
        /// First stabs the manager's shared X tree with the area's Left and Right. Top-level hits,
        /// or all hits when bAddChilds is true, are then put into a fresh Y tree keyed by their
        /// vertical extent. Stabbing that tree with Top and Bottom leaves instruments that overlap
        /// on both axes, and IntervalTree.Stab decides the keys and order of the returned list.
        /// </summary>
        private SortedList<int, InstrumentCore> QueryForOverlappingInstruments(Rectangle areaRect, bool bAddChilds)
        {
            List<InstrumentCore> intersectedInstruments;
            SortedList < int , InstrumentCore > sortedInstruments;
            InstrumentManager im = m_InstrContainer;
            intersectedInstruments = im.m_SortedInstrumentsX.Stab(areaRect.Left, areaRect.Right);
            IntervalTree<InstrumentCore> sortedInstrY = new IntervalTree<InstrumentCore>();
            for (int i = 0; i < intersectedInstruments.Count; i++)
            {
                InstrumentCore ic = intersectedInstruments[i];
                if (ic.Parent == null || bAddChilds)
                {
                    sortedInstrY.Insert(new Interval(ic.Position.Top, ic.Position.Bottom), ic);
                }
            }
            intersectedInstruments.Clear();
            sortedInstruments = sortedInstrY.Stab(areaRect.Top, areaRect.Bottom, true, true);
            return sortedInstruments;
        }

        /// <summary>
        /// Translate all cached regions with a given parent Id
        /// </summary>
        /// <param name="uniqueID"></param>
        /// <param name="diffX"></param>
        /// <param name="diffY"></param>
        internal void TranslateGlobalClipRegions(int uniqueID, int diffX, int diffY)
        {
            // Moves every region cached under the id in place by the given offsets; when GetValues
            // yields null nothing changes.
            List<Region> rgns = GlobalClipRegions.GetValues(uniqueID);
            if (rgns != null)
            {
                foreach (Region rgn in rgns)
                {
                    rgn.Translate(diffX, diffY);
                }
            }
        }

        /// <summary>
        /// add global clip region
        /// </summary>
        /// <param name="id">instrument id</param>
        /// <param name="rgn"></param>
        public void AddGlobalClipRegion(int id, Region rgn)
        {
            // An id can hold several regions. Regions stored here are later disposed by
            // RemoveGlobalClipRegion or Dispose, so callers must not dispose them themselves.
            m_GlobalClipRegions.Add(id, rgn);
        }

        /// <summary>
        /// Disposes every region under the id and drops the id. Regions obtained earlier from
        /// GlobalClipRegions for this id must not be used afterwards.
        /// </summary>
        public void RemoveGlobalClipRegion(int id)
        {
            List<Region> rgns = m_GlobalClipRegions.GetValues(id);
            if (rgns != null)
            {
                foreach (Region rgn in rgns)
                {
                    rgn.Dispose();
                }
                rgns.Clear(); 
                m_GlobalClipRegions.Remove(id);
            }
        }
        /// <summary>
        /// Disposes the region only when the id's list contains it, then drops the id once its list
        /// is empty. An unknown id does nothing.
        /// </summary>
        public void RemoveGlobalClipRegion(int id, Region rgn)
        {
            List<Region> rgns = m_GlobalClipRegions.GetValues(id);
            if (rgns != null)
            {
                if (rgns.Contains(rgn))
                {
                    rgn.Dispose();
                }
                rgns.Remove(rgn);
                if (rgns.Count == 0)
                {
                    m_GlobalClipRegions.Remove(id);
                }
            }
        }
        /// <summary>
        /// Exposes the live map rather than a copy, so changes through it affect all clip region
        /// bookkeeping; it is null after Dispose.
        /// </summary>
        internal Multimap<int, Region> GlobalClipRegions
        {
            get
            {
                return m_GlobalClipRegions;
            }
        }
        /// <summary>
        /// Direct hits are keyed by UniqueID so each instrument appears once. With
        /// overlapRecursive, the query grows to every instrument connected to the area through a
        /// chain of overlaps. Example: the area touches A, A reaches past the area and overlaps B,
        /// and B overlaps C, which does not touch the area; the result holds A, B and C. The result
        /// comes from dictionary values, so no z order is promised; Clip reorders it.
        /// </summary>
        internal List<InstrumentCore> QueryOverlappingInstruments(Rectangle areaRect, bool bAddChilds, bool overlapRecursive)
        {
            SortedList<int, InstrumentCore> ordInstruments = QueryForOverlappingInstruments(areaRect, bAddChilds);
            List<InstrumentCore> indirectIntersected = new List<InstrumentCore>();
            Dictionary < int, InstrumentCore > mainOverlappedInstruments = new Dictionary<int,InstrumentCore>();
            foreach(InstrumentCore ic in ordInstruments.Values){
                mainOverlappedInstruments.Add(ic.UniqueID,ic);
            }
            if (overlapRecursive)
            {
                // second pass to test intersection for other instruments hold by secondary intersections
                foreach (InstrumentCore firstPassIc in mainOverlappedInstruments.Values)
                {
                    // An instrument lying wholly inside the area can only overlap instruments that
                    // also touch the area, and the first query already found those.
                    if (!areaRect.Contains(firstPassIc.Position))
                    {
                        Rectangle firstPassRect = firstPassIc.Position;
                        // IsEmpty only catches an all-zero rectangle; the width and height checks
                        // also skip zero-size rectangles at other positions.
                        if (!firstPassRect.IsEmpty && firstPassRect.Width != 0 && firstPassRect.Height != 0)
                        {
                            SortedList<int, InstrumentCore> secondPassIcs = QueryForOverlappingInstruments(firstPassRect, bAddChilds);
                            foreach (InstrumentCore secondPassIc in secondPassIcs.Values)
                            {
                                if (!mainOverlappedInstruments.ContainsKey(secondPassIc.UniqueID) && !indirectIntersected.Contains(secondPassIc))
                                {
                                    indirectIntersected.Add(secondPassIc);
                                }
                            }
                        }
                    }
                }
                // if any instruments were found, do a recursive test
                if (indirectIntersected.Count > 0)
                {

                    foreach (InstrumentCore ic in indirectIntersected)
                    {
                        if (!mainOverlappedInstruments.ContainsKey(ic.UniqueID))
                        {
                            mainOverlappedInstruments.Add(ic.UniqueID, ic);
                        }
                    }
                    List<InstrumentCore> tmpIndirectIntersected = new List<InstrumentCore>();
                    bool foundMore = false;
                    // Each pass queries the rectangles found by the previous pass and adds only
                    // unseen instruments. The set of instruments is finite, so a pass eventually
                    // finds nothing new and foundMore ends the loop.
                    do
                    {
                        foundMore = false;
                        foreach (InstrumentCore ic in indirectIntersected)
                        {
                            SortedList<int, InstrumentCore> nextPassIcs = QueryForOverlappingInstruments(ic.Position, bAddChilds);
                            foreach (InstrumentCore overlappingIc in nextPassIcs.Values)
                            {
                                // The tmp list check keeps an instrument from being added twice
                                // when several instruments in the same pass overlap it.
                                if (!mainOverlappedInstruments.ContainsKey(overlappingIc.UniqueID) && !tmpIndirectIntersected.Contains(overlappingIc))
                                {
                                    foundMore = true;
                                    tmpIndirectIntersected.Add(overlappingIc);
                                }
                            }
                        }
                        foreach (InstrumentCore ic in tmpIndirectIntersected)
                        {
                            if (!mainOverlappedInstruments.ContainsKey(ic.UniqueID))
                            {
                                mainOverlappedInstruments.Add(ic.UniqueID, ic);
                            }
                        }
                        indirectIntersected.Clear();
                        indirectIntersected.AddRange(tmpIndirectIntersected);
                        tmpIndirectIntersected.Clear();
                    }
                    while (foundMore);
                }
            }
            List<InstrumentCore> result = new List<InstrumentCore>();
            result.AddRange(mainOverlappedInstruments.Values);
            return result;
        }
        /// <summary>
        /// numLayers is not read. Unlike the three-argument overload, this extends the hits by a
        /// single pass, so in the A, B, C chain only A and B are returned. Duplicates gathered in
        /// indirectIntersected are collapsed by the ContainsKey check below.
        /// </summary>
        internal List<InstrumentCore> QueryOverlappingInstruments(Rectangle areaRect, bool bAddChilds, bool overlapRecursive, int numLayers)
        {
            SortedList<int, InstrumentCore> ordInstruments = QueryForOverlappingInstruments(areaRect, bAddChilds);
            List<InstrumentCore> indirectIntersected = new List<InstrumentCore>();
            Dictionary<int, InstrumentCore> mainOverlappedInstruments = new Dictionary<int, InstrumentCore>();
            foreach (InstrumentCore ic in ordInstruments.Values)
            {
                mainOverlappedInstruments.Add(ic.UniqueID, ic);
            }
            if (overlapRecursive)
            {
                // second pass to test intersection for other instruments hold by secondary intersections
                foreach (InstrumentCore firstPassIc in mainOverlappedInstruments.Values)
                {
                    if (!areaRect.Contains(firstPassIc.Position))
                    {
                        Rectangle firstPassRect = firstPassIc.Position;
                        if (!firstPassRect.IsEmpty && firstPassRect.Width != 0 && firstPassRect.Height != 0)
                        {
                            SortedList<int, InstrumentCore> secondPassIcs = QueryForOverlappingInstruments(firstPassRect, bAddChilds);
                            foreach (InstrumentCore secondPassIc in secondPassIcs.Values)
                            {
                                if (!mainOverlappedInstruments.ContainsKey(secondPassIc.UniqueID))
                                {
                                    indirectIntersected.Add(secondPassIc);
                                }
                            }
                        }

                    }
                }
                // add what we have in our final return list
                foreach (InstrumentCore ic in indirectIntersected)
                {
                    if (!mainOverlappedInstruments.ContainsKey(ic.UniqueID))
                    {
                        mainOverlappedInstruments.Add(ic.UniqueID, ic);
                    }
                }
            }
            List<InstrumentCore> result = new List<InstrumentCore>();
            result.AddRange(mainOverlappedInstruments.Values);
            return result;
        }

        /// <summary>
        /// startInstrument is not read. The X stab starts one unit right of areaRect.Left, unlike
        /// QueryForOverlappingInstruments. In the Y stab's order, instruments before the first one
        /// with native windows are dropped, and everything from that one on is kept. The cleared
        /// stab list is reused as the result.
        /// </summary>
        internal List<InstrumentCore> QueryOverlappingInstruments(InstrumentCore startInstrument, Rectangle areaRect, bool bAddChilds)
        {
            List<InstrumentCore> intersectedInstruments;
            SortedList<int, InstrumentCore> sortedInstruments;
			InstrumentManager im = m_InstrContainer;
			intersectedInstruments = im.m_SortedInstrumentsX.Stab(areaRect.Left+1, areaRect.Right);
			IntervalTree<InstrumentCore> sortedInstrY = new IntervalTree<InstrumentCore>();
			for (int i = 0; i < intersectedInstruments.Count; i++)
			{
				InstrumentCore ic = intersectedInstruments[i];
				if (ic.Parent == null || bAddChilds)
				{
					sortedInstrY.Insert(new Interval(ic.Position.Top, ic.Position.Bottom), ic);
				}
			}
			intersectedInstruments.Clear();
			sortedInstruments = sortedInstrY.Stab(areaRect.Top, areaRect.Bottom, true, true);
            bool bFound = false;
            foreach (InstrumentCore ic in sortedInstruments.Values)
            {
                if (bFound == true)
                {
                    intersectedInstruments.Add(ic);
                }
                else
                {
                    if (ic.NativeInstrumentWindows.Count > 0)
                    {
                        bFound = true;
                        intersectedInstruments.Add(ic);
                    }
    
                }
            }

			return intersectedInstruments;
        }

        /// <summary>
        /// clips the native windows of an instrument by an overlapping instrument
        /// </summary>
        /// <param name="clipInstrument"></param>
        /// <param name="overlappedInstrument"></param>
        private void ClipInstrument(InstrumentCore clipInstrument,InstrumentCore overlappedInstrument)
        {   
            // Clips nothing for instruments rejected by isClipPossible or for an overlapper that
            // is completely transparent. Otherwise, for each native window, the cut-out is the
            // window's intersection with the overlapper's client rectangle. For a partially
            // transparent overlapper, the cut-out is further limited to the overlapper's
            // VisibleRegion.
            if (isClipPossible(clipInstrument, overlappedInstrument))
            {
                Point scrollOffset = m_ContainerWindow.ScrollManager.ScrollOffset;
                foreach (NativeInstrumentWindow niw in clipInstrument.NativeWindows)
                {
                    if (!overlappedInstrument.IsCompletelyTransparent)
                    {
                        Rectangle window = Rectangle.Intersect(niw.WindowRect, overlappedInstrument.ClientPosition);
                        if (window != Rectangle.Empty)
                        {
                            Region bounds = new Region(window);
                            if (overlappedInstrument.IsPartiallyTransparent)
                            {
                                Region visibleRegions = overlappedInstrument.VisibleRegion.Clone();
                                // Full instrument rectangle minus VisibleRegion, in
                                // instrument-local coordinates; excluding it from bounds keeps
                                // only the part of the overlap inside VisibleRegion.
                                Region nonTransparentRegions = new Region(new Rectangle(0, 0, overlappedInstrument.Position.Width, overlappedInstrument.Position.Height));
                                nonTransparentRegions.Exclude(visibleRegions);
                                // Moves the local region into container coordinates. Example: an
                                // overlapper at (100,50) with scroll offset (0,10) shifts the
                                // region by (100,40).
                                nonTransparentRegions.Translate(-scrollOffset.X + overlappedInstrument.Position.X, -scrollOffset.Y + overlappedInstrument.Position.Y);
                                bounds.Exclude(nonTransparentRegions);
                                visibleRegions.Dispose();
                                nonTransparentRegions.Dispose();
                            }
                            // for correct setting window region we have to use windowrelative coordinates
                            bounds.Translate(-niw.WindowRect.Left, -niw.WindowRect.Top);
                            // Example: a window at left 200, top 80 turns a cut-out starting at
                            // (210,90) into one starting at (10,10).
                            niw.ClipOutRegion(bounds);
                        }
                    }
                }
            }
        }
        // calls windows api directly to set region in window
        // we have to do this to be abled to exchange the regions between parent and child windows
        private void SetWindowRegion(IntPtr handle, Region rgn)
        {
            // The HRGN from GetHrgn is handed to SetWindowRgn with redraw on. The system owns that
            // handle once the call succeeds, so it is not released here.
            Graphics g = Graphics.FromHwnd(handle);
            IntPtr rgnHandle = rgn.GetHrgn(g);
            Win32.SetWindowRgn(handle, rgnHandle,true);
            g.Dispose();
        }

        /// <summary>
        /// Rejects null arguments, the same instrument, and a direct parent-child pair in either
        /// direction. Grandparents and further ancestors are not excluded.
        /// </summary>
        private bool isClipPossible(InstrumentCore icClip, InstrumentCore icOverlapped)
        {
            bool bRetVal = true;
            if (icClip == null || icOverlapped == null)
            {
                bRetVal = false;
            }
            // same instrument
            else if (icClip == icOverlapped)
            {
                bRetVal = false;
            }
            // child of the other
            else if (icClip.Parent != null && icClip.Parent == icOverlapped)
            {
                bRetVal = false;
            }
            else if (icOverlapped.Parent != null && icOverlapped.Parent == icClip)
            {
                bRetVal = false;
            }
            return bRetVal;
        }

        /// <summary>
        /// Adds ic under the given node's children at ic's order index. An existing placeholder is
        /// filled and written back, because the struct read from the list is a copy. If that index
        /// already holds an instrument, the first one stays and ic is not added.
        /// </summary>
        private static SortedItemList InsertInstrument(InstrumentCore ic, ref SortedItemList itemList, bool bInsert)
        {
            int orderIndex = ic.GetOrderIndex();
            SortedItemList sil;
            if (itemList.m_ItemList.ContainsKey(orderIndex) == true)
            {
                itemList.m_ItemList.TryGetValue(orderIndex, out sil);
                if (sil.m_Instrument == null)
                {
                    if (bInsert == true)
                    {
                        sil.m_Instrument = ic;
                        itemList.m_ItemList.Remove(orderIndex);
                        itemList.m_ItemList.Add(orderIndex, sil);
                    }
                }
            }
            else
            {
                sil = new SortedItemList();
                sil.m_ItemList = new SortedList<int, SortedItemList>();
                sil.m_Instrument = null;
                if (bInsert == true)
                {
                    sil.m_Instrument = ic;
                }
                itemList.m_ItemList.Add(orderIndex, sil);
            }
            return sil;
        }
        /// <summary>
        /// Same rules as the node overload, applied to the top-level list.
        /// </summary>
        private static SortedItemList InsertIntoList(InstrumentCore ic, ref SortedList<int, SortedItemList> itemList, bool bInsert)
        {
            int orderIndex = ic.GetOrderIndex();
            SortedItemList sil;
            if (itemList.ContainsKey(orderIndex) == true)
            {
                itemList.TryGetValue(orderIndex, out sil);
                if (sil.m_Instrument == null)
                {
                    if (bInsert == true)
                    {
                        sil.m_Instrument = ic;
                        itemList.Remove(orderIndex);
                        itemList.Add(orderIndex, sil);
                    }
                }
            }
            else
            {
                sil = new SortedItemList();
                sil.m_ItemList = new SortedList<int, SortedItemList>();
                sil.m_Instrument = null;
                if (bInsert == true)
                {
                    sil.m_Instrument = ic;
                }
                itemList.Add(orderIndex, sil);
            }
            return sil;
        }
        /// <summary>
        /// For a child, the parent is placed first as a placeholder, which recurses up through
        /// every ancestor, and the child is then nested under the parent's node. Example: inserting
        /// child C (order 1) before its parent P (order 3) creates a placeholder at 3 holding C at
        /// 1; inserting P later fills that placeholder. A null instrument yields an empty node with
        /// a null list.
        /// </summary>
        private static SortedItemList InsertInstrument(InstrumentCore ic, ref SortedList<int, SortedItemList> itemList, bool bInsert)
        {
            if (ic != null)
            {
                if (ic.Parent != null)
                {
                    InstrumentCore parent = (InstrumentCore)ic.Parent;
                    int orderIndex = parent.GetOrderIndex();
                    SortedItemList sil = InsertInstrument(parent, ref itemList, false);
                    return InsertInstrument(ic, ref sil, bInsert);
                }
                else
                {
                    return InsertIntoList(ic, ref itemList, bInsert);
                }
            }
            return new SortedItemList();
        }

        // add child draw priority from up to down 
        private static void InsertChilds(SortedList<int, SortedItemList> itemList, ref List<InstrumentCore> listRet, int insertIndex)
        {
            // Walks the children from highest order index down, inserting each at the same index.
            // Each earlier insert is pushed right by later ones. With children L < H, the result
            // after the parent is L, L's descendants, H, H's descendants.
            for (int i = itemList.Values.Count - 1; i >= 0; i--)
            {
                SortedItemList sil = itemList.Values[i];
                // A placeholder node adds a null entry here; isClipPossible later rejects it.
                listRet.Insert(insertIndex, sil.m_Instrument);
                InsertChilds(sil.m_ItemList, ref listRet, insertIndex + 1);
            }
        }

        /// <summary>
        /// Returns the instruments in ascending order index, each followed by its descendants. Clip
        /// treats later entries as lying on top. A parent that was not in the input still gets a
        /// slot holding null.
        /// </summary>
        internal static List<InstrumentCore> GetZOrderList(List<InstrumentCore> list)
        {
            SortedList<int, SortedItemList> initialList = new SortedList<int, SortedItemList>();
            foreach (InstrumentCore ic in list)
            {
                DrawingReviser.InsertInstrument(ic, ref initialList, true);
            }
            List<InstrumentCore> retList = new List<InstrumentCore>();
            foreach (SortedItemList sil in initialList.Values)
            {
                retList.Add(sil.m_Instrument);
                // Children are inserted at Count, right behind the parent just added.
                InsertChilds(sil.m_ItemList, ref retList, retList.Count);
            }
            return retList;
        }
        internal bool AllowApplyWindowLayering
        {
            get
            {
                return m_NotAllowApplyWindowLayering == 0;
            }
            set
            {
                if (value == true)
                {
                    if (m_NotAllowApplyWindowLayering > 0)
                    {
                        m_NotAllowApplyWindowLayering--;
                    }
                }
                else
                {
                    m_NotAllowApplyWindowLayering++;
                }
            }
        }

        /// <summary>
        /// Keeps only instruments that have at least one native window, in input order.
        /// </summary>
        private List<InstrumentCore> GetWindowedInstruments(List<InstrumentCore> list)
        {
            List<InstrumentCore> result = new List<InstrumentCore>();
            foreach (InstrumentCore ic in list)
            {
                if (ic.NativeWindows != null && ic.NativeWindows.Count > 0)
                {
                    result.Add(ic);
                }
            }
            return result;
        }

        /// <summary>
        /// Non-recursive query including children; its signature matches ApplyGlobalClipDelegate.
        /// </summary>
        private List<InstrumentCore> QueryWindowedInstruments(Rectangle areaRect)
        {
            List<InstrumentCore> overlappedInstruments = QueryOverlappingInstruments(areaRect, true, false);
            List<InstrumentCore> instrListNiw = GetWindowedInstruments(overlappedInstruments);
            return instrListNiw;
        }

        private void ResetWindowRegions(List<InstrumentCore> instrListNiw)
        {
            foreach (InstrumentCore ic in instrListNiw)
            {
                for (int i = 0; i < ic.NativeInstrumentWindows.Count; i++)
                {
                    ic.NativeInstrumentWindows[i].ResetWindowRegion(false, true);
                }
            }
        }

        /// <summary>
        /// Needs a Graphics from the container handle to take the region's bounds. Casting to int
        /// truncates toward zero, so bounds (10.6, 5.2, 20.9, 3.5) become (10,5,20,3), slightly
        /// inside the region. Invalidation still uses the full region. A null region does nothing.
        /// </summary>
        internal void ApplyGlobalClip(Region areaRegion, bool overlapRecursive)
        {
            if (AllowApplyWindowLayering)
            {
                if (areaRegion != null)
                {
                    using (Graphics gfx = Graphics.FromHwnd(m_ContainerWindow.Handle))
                    {
                        RectangleF bounding = areaRegion.GetBounds(gfx);
                        Rectangle areaRect = new Rectangle((int)bounding.Left, (int)bounding.Top, (int)bounding.Width, (int)bounding.Height);
                        List<InstrumentCore> overlappedInstruments = QueryOverlappingInstruments(areaRect, true, overlapRecursive);
                        List<InstrumentCore> instrListNiw = GetWindowedInstruments(overlappedInstruments);
                        if (instrListNiw.Count > 0)
                        {
                            foreach (InstrumentCore ic in instrListNiw)
                            {
                                for (int i = 0; i < ic.NativeInstrumentWindows.Count; i++)
                                {
                                    ic.NativeInstrumentWindows[i].ResetWindowRegion(false, true);
                                    ic.NativeInstrumentWindows[i].InvalidateRegion(areaRegion);
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Only a rectangle equal to Rectangle.Empty is skipped; a zero-size rectangle at another
        /// position still runs the query.
        /// </summary>
        internal void ApplyGlobalClip(Rectangle areaRect, bool overlapRecursive)
        {
            if (AllowApplyWindowLayering)
            {
                if (areaRect != Rectangle.Empty)
                {
                    List<InstrumentCore> overlappedInstruments = QueryOverlappingInstruments(areaRect, true, overlapRecursive);
                    List<InstrumentCore> instrListNiw = GetWindowedInstruments(overlappedInstruments);
                    if (instrListNiw.Count > 0)
                    {
                        foreach (InstrumentCore ic in instrListNiw)
                        {
                            for (int i = 0; i < ic.NativeInstrumentWindows.Count; i++)
                            {
                                ic.NativeInstrumentWindows[i].ResetWindowRegion(false, true);
                                ic.NativeInstrumentWindows[i].Invalidate(areaRect);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Unlike ApplyGlobalClip, this recomputes the clip regions of every windowed instrument
        /// found, against all instruments found.
        /// </summary>
        internal void ApplyWindowLayering(Rectangle areaRect, bool recursive)
        {
            if (AllowApplyWindowLayering)
            {
                if (areaRect != Rectangle.Empty)
                {
                    List<InstrumentCore> overlappedInstruments = QueryOverlappingInstruments(areaRect, true, recursive);
                    List<InstrumentCore> instrListNiw = GetWindowedInstruments(overlappedInstruments);
                    if (instrListNiw.Count > 0)
                    {
                        //clip window regions
                        Clip(instrListNiw, overlappedInstruments);
                    }
                }
            }
        }
        /// <summary>
        /// Uses the single-pass query, so only instruments one overlap step away from the area are
        /// layered.
        /// </summary>
        internal void ApplyWindowLayering(Rectangle areaRect, bool recursive, int numLayers)
        {
            if (AllowApplyWindowLayering)
            {
                if (areaRect != Rectangle.Empty)
                {
                    List<InstrumentCore> overlappedInstruments = QueryOverlappingInstruments(areaRect, true, recursive, numLayers);
                    List<InstrumentCore> instrListNiw = GetWindowedInstruments(overlappedInstruments);
                    if (instrListNiw.Count > 0)
                    {
                        //clip window regions
                        Clip(instrListNiw, overlappedInstruments);
                    }
                }
            }
        }
        /// <summary>
        /// Always uses the fully recursive overlap query.
        /// </summary>
        internal void ApplyWindowLayering(Rectangle areaRect)
        {
            ApplyWindowLayering(areaRect, true); 
        }

        /// <summary>
        /// A single instrument is used as its own z list; otherwise the list is z-ordered first.
        /// Each windowed instrument has its clip regions reset and is clipped by every entry after
        /// it, then the result is applied. Example: with z list [A,B,C], A is clipped by B and C,
        /// and C by nothing.
        /// </summary>
        private void Clip(List<InstrumentCore> instrListNiw, List<InstrumentCore>  listOverlapped)
        {
            if (listOverlapped.Count > 0)
            {
                List<InstrumentCore> zOrderList = null;
                if (listOverlapped.Count == 1)
                {
                    zOrderList = listOverlapped;
                }
                else
                {
                    zOrderList = DrawingReviser.GetZOrderList(listOverlapped);
                }

                foreach (InstrumentCore ic in instrListNiw)
                {
                    ic.ResetClipRegions(true, false);
                    // If ic is missing from the z list, for example when a sibling shares its
                    // order index, IndexOf gives -1 and ic is clipped against the whole list.
                    int icZIndex = zOrderList.IndexOf(ic);
                    // start at index + 1 since we don't have to clip the instrument itselves
                    for (int i = icZIndex + 1; i < zOrderList.Count; i++)
                    {
                        ClipInstrument(ic, zOrderList[i]);
                    }
                    ic.ApplyClipRegion();
                }
            }
        }
        /// <summary>
        /// Layers again around each instrument's position, then empties the caller's list.
        /// </summary>
        internal void RemoveClipFromInstruments(List<InstrumentCore> clipedInstruments)
        {
            InstrumentCore ic = null;
            for (int i = 0; i < clipedInstruments.Count; i++)
            {
                ic = clipedInstruments[i];
                ApplyWindowLayering(ic.Position);
            }
            clipedInstruments.Clear();
        }

        /// <summary>
        /// Resets every native window's region before layering the instrument's area again.
        /// </summary>
        internal void RemoveClipFromInstrument(InstrumentCore clipedInstrument)
        {
            foreach (NativeInstrumentWindow niw in clipedInstrument.NativeWindows)
            {
                niw.ResetWindowRegion();
            }
            ApplyWindowLayering(clipedInstrument.Position);
        }

        internal void RemoveInstrument (InstrumentCore ic)
        {
            ApplyWindowLayering(ic.Position);
        }
        #endregion Drawing methods

        #region Unused
        private void IntersectChildRegions(Graphics gfx, InstrumentCore icBelow, InstrumentCore ic)
        {

        }
        /// <summary>
        /// Searches depth-first, checking children before the instrument itself, so the deepest
        /// instrument whose IsChild accepts the handle is returned. Returns null when none does.
        /// </summary>
        private InstrumentCore GetOwningInstrument(InstrumentCore ic, IntPtr hWnd)
        {
            InstrumentCore icSearch = null;
            if (ic != null)
            {
                if (ic.Childs != null)
                {
                    foreach (InstrumentCore icChild in ic.Childs)
                    {
                        icSearch = GetOwningInstrument(icChild, hWnd);
                        if (icSearch != null)
                        {
                            break;
                        }
                    }
                }
                if (icSearch == null)
                {
                    if (ic.IsChild(hWnd) == true)
                    {
                        icSearch = ic;
                    }
                }
            }
            return icSearch;
        }

        #endregion Unused

        #endregion methods
    }
}
