using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using torneTec.TRANSPARENTWIN32Lib;
using System.Runtime.InteropServices;

namespace torneTec.Visualization.Layouter
{
  /// <summary>
  /// class for the transparent window
  /// </summary>
  internal class TransparentWindow : ITransparentWindow, IDisposable, ITransparentDrawingSupport
  {
    /// <summary>
    /// Keyed by priority and enumerated in ascending key order, so Draw paints lower priorities
    /// first and higher ones on top; elements sharing a priority draw in the order they were added.
    /// </summary>
    public SortedList<int, List<TopWindowElement>> ItemList = new SortedList<int, List<TopWindowElement>>();
    bool m_Disposed = false;
    private Size m_Size;
    private ContainerWindow m_ContainerWindow = null;
    private ITransparentMFCWin m_TransparentWin32Window = null;
    /// <summary>
    /// Nesting counter, not a flag: each AllowInvalidate = false adds one, each true removes one,
    /// and invalidation resumes only when it is back at zero.
    /// </summary>
    private int m_NotAllowInvalidate = 0;
    private Graphics m_gfx = null;
    private Region m_WindowRegion = null;
    private IntPtr m_Handle = IntPtr.Zero;
    private InstrRegionType m_CurrentRegion = InstrRegionType.regHostport;
    private IntPtr m_DefaultHrgn = IntPtr.Zero;
    private bool m_bVisible = false;

    /// <summary>
    /// Constructor of the class
    /// </summary>
    /// <param name="cw"></param>
    public TransparentWindow(ContainerWindow cw)
    {
      // Stored before the COM window is created, so the container is known even if creation fails.
      m_ContainerWindow = cw;
      // initialize the com window
      try
      {
        // If creation throws, the COM window stays null and every member that guards on it turns
        // into a no-op.
        m_TransparentWin32Window = new TransparentMFCWinClass();
        if (m_TransparentWin32Window != null)
        {

          // The COM control takes the parent handle as a 32-bit int.
          int hWnd = cw.Handle.ToInt32();
          m_TransparentWin32Window.CreateControl(ref hWnd);
          // Registers this object as the drawing callback, so the component calls Draw with its
          // device context.
          m_TransparentWin32Window.SetDrawSupport(this);

          m_bVisible = true;
        }
      }
      catch (System.Exception e)
      {
        // Failure is only traced; the object still comes into being, without a drawing layer.
        System.Diagnostics.Trace.WriteLine("Exception creating TransparemtMFCWin class\n" + e.ToString() + "\nMaybe an unregistered TransparentWin32.dll?");
      }
      // bring the transparent component to the Front
      this.BringToFront();
    }

    [DllImport("user32.dll")]
    private static extern Boolean ShowWindow(IntPtr hWnd, Int32 nCmdShow);

    /// <summary>
    /// Sets or Gets the Property AllowInvalidate, allows that the Invalidate Methods may be called or not
    /// </summary>
    public bool AllowInvalidate
    {
      get { return m_NotAllowInvalidate == 0; }
      set
      {
        // Extra true assignments are absorbed once the counter is zero, so it never goes negative.
        if (value == true)
        {
          if (m_NotAllowInvalidate > 0)
          {
            m_NotAllowInvalidate--;
          }
        }
        else
          m_NotAllowInvalidate++;
      }
    }

    /// <summary>
    /// Adds a new item to the itemlist
    /// </summary>
    /// <param name="twe"></param>
    public void Add(TopWindowElement twe)
    {
      List<TopWindowElement> el;
      if (!ItemList.TryGetValue(twe.Priority, out el))
      {
        el = new List<TopWindowElement>();
        ItemList.Add(twe.Priority, el);

      }
      el.Add(twe);
      // Only repeats the reference stored in the list; the element was already added to it.
      ItemList[twe.Priority] = el;
    }

    /// <summary>
    /// Removes a item from the itemlist
    /// </summary>
    /// <param name="twe"></param>
    public void Remove(TopWindowElement twe)
    {
      // get the elements for the twe
      List<TopWindowElement> el = ItemList[twe.Priority];

      // remove the item from the list
      el.Remove(twe);
    }

    /// <summary>
    /// Calls the UpdateBlt method of the component
    /// </summary>
    public void UpdateBltImage()
    {
      if (m_TransparentWin32Window != null)
      {
        m_TransparentWin32Window.UpdateBltImage();
      }

    }

    /// <summary>
    /// Calls Refresh on the transparentwindow and on the parent window
    /// </summary>
    public void Refresh()
    {

      if (AllowInvalidate == false)
        return;

      if (m_TransparentWin32Window == null)
        return;

      // The container repaints first, then the overlay is invalidated so it draws over the fresh
      // content.
      m_ContainerWindow.Refresh();
      m_TransparentWin32Window.Invalidate();

      m_ContainerWindow.Invalidate();

    }
    /// <summary>
    /// forces a repaint for the transparent Window
    /// </summary>
    /// <param name="region"></param>
    public void SetCurrentRegion(InstrRegionType region)
    {
      if (m_TransparentWin32Window != null)
      {
        // The COM property is written only when the value changes.
        if (m_CurrentRegion != region)
        {
          m_CurrentRegion = region;
          m_TransparentWin32Window.CurrentRegion = (int)region;
        }
      }
    }

    /// <summary>
    ///  Calls the SetCurrentlyDraging method of the Transparent Window
    /// </summary>
    /// <param name="bDraging"></param>
    public void SetCurrentlyDraging(bool bDraging)
    {
      if (m_TransparentWin32Window != null)
      {
        m_TransparentWin32Window.CurrentlyDraging = bDraging ? 1 : 0;
      }
    }

    /// <summary>
    /// Invalidates the rectangle, called to repaint the rectangle only
    /// without repainting the whole screen
    /// </summary>
    /// <param name="invalidRect"></param>
    public void Invalidate(Rectangle invalidRect)
    {
      if (AllowInvalidate == false)
        return;

      if (m_TransparentWin32Window == null)
        return;

      // The rectangle arrives in scrolled content coordinates; subtracting the offset gives client
      // coordinates, e.g. X 300 with scroll offset 100 gives 200.
      Rectangle r = invalidRect;
      r.X = r.X - m_ContainerWindow.ScrollManager.ScrollOffset.X;
      r.Y = r.Y - m_ContainerWindow.ScrollManager.ScrollOffset.Y;

      //invalidate the host instrument window, the window should be repainted.
      m_ContainerWindow.Invalidate(r);
      // The untranslated rectangle goes on, because InvalidateRegion subtracts the scroll offset
      // itself.
      Region rgn = new Region(invalidRect);
      InvalidateRegion(rgn);
      rgn.Dispose();
    }

    /// <summary>
    /// Invalidates the region, called to repaint the region only
    /// without repainting the whole screen
    /// </summary>
    /// <param name="rgn"></param>
    public void Invalidate(Region rgn)
    {
      if (AllowInvalidate == false)
        return;

      if (m_TransparentWin32Window == null)
        return;

      if (rgn == null)
        return;

      // The copy is translated, so the caller's region keeps its coordinates for InvalidateRegion.
      Region rgn2 = rgn.Clone();
      rgn2.Translate(-m_ContainerWindow.ScrollManager.ScrollOffset.X, -m_ContainerWindow.ScrollManager.ScrollOffset.Y);
      m_ContainerWindow.Invalidate(rgn2);
      rgn2.Dispose();
      rgn2 = null;

      InvalidateRegion(rgn);
    }

    /// <summary>
    ///  calls te InvalidateRegion method of the component
    /// </summary>
    /// <param name="rgn"></param>
    public void InvalidateRegion(Region rgn)
    {
      if (AllowInvalidate == false)
        return;

      if (m_TransparentWin32Window == null)
        return;

      if (rgn == null)
        return;


      Region rgn2 = rgn.Clone();

      // Turns content coordinates into client coordinates of the overlay.
      rgn2.Translate(-ScrollOffset.X, -ScrollOffset.Y);

      Graphics gfx = Graphics.FromHwnd(this.Handle);
      // get the region handle
      IntPtr ptrResult = rgn2.GetHrgn(gfx);

      // invalidate the region
      m_TransparentWin32Window.InvalidateRgn(ptrResult.ToInt32());
      // release the region handle
      Win32.DeleteObject(ptrResult);
      // release the copy of the region
      rgn2.Dispose();
      // free the graphics
      gfx.Dispose();

    }

    /// <summary>
    /// Calls the Invalidate methon on the transparent window
    /// </summary>
    public void Invalidate()
    {
      if (AllowInvalidate == false)
        return;
      if (m_TransparentWin32Window == null)
        return;
      // Covers the whole overlay from the origin out to its current Size.
      tagRECT r;
      r.left = 0;
      r.top = 0;
      r.right = Size.Width;
      r.bottom = Size.Height;

      m_TransparentWin32Window.InvalidateRect(r);
    }

    /// <summary>
    /// Calls the refresh method
    /// </summary>
    public void Update()
    {
      this.Refresh();
    }
    #region IDisposable Members

    /// <summary>
    /// Dispose for this class
    /// </summary>
    public void Dispose()
    {
      if (m_Disposed == false)
      {
        m_Disposed = true;

        // Unhooks the container events before the COM control is deleted, so no handler can reach
        // a released control.
        UnInitialize();

        try
        {
          if (m_TransparentWin32Window != null)
          {
            m_TransparentWin32Window.DeleteControl();
            if (System.Runtime.InteropServices.Marshal.IsComObject(m_TransparentWin32Window))
            {
              // Releases every runtime-callable-wrapper reference at once, so the COM object goes
              // away now and not at finalization.
              System.Runtime.InteropServices.Marshal.FinalReleaseComObject(m_TransparentWin32Window);
            }
            m_TransparentWin32Window = null;
          }
        }
        catch (InvalidCastException)
        {
          m_TransparentWin32Window = null;
        }
        if (m_WindowRegion != null)
        {
          m_WindowRegion.Dispose();
          m_WindowRegion = null;
        }
        if (m_gfx != null)
        {
          m_gfx.Dispose();
          m_gfx = null;
        }
        // Going through the setter deletes the stored GDI region.
        this.DefaultHRgn = IntPtr.Zero;
      }
    }

    #endregion

    #region public members

    /// <summary>
    /// Creates a snapShot of the actual layouter state
    /// </summary>
    internal void SnapShot(bool remove)
    {
    }
    /// <summary>
    /// method that initializes the events of the parent instrument window and 
    /// of the buffer variables for the double buffering
    /// </summary>
    public void Initialize()
    {

      // assign the invalidated event
      m_ContainerWindow.Invalidated += new InvalidateEventHandler(m_ContainerWindow_Invalidated);
      m_ContainerWindow.SizeChanged += new EventHandler(m_ContainerWindow_SizeChanged);
      // Runs the resize handler once so the overlay gets the container's current size straight
      // away.
      m_ContainerWindow_SizeChanged(this, new EventArgs());

    }
    /// <summary>
    /// method that un-initializes the events of the parent instrument window and 
    /// of the buffer variables for the double buffering
    /// </summary>
    public void UnInitialize()
    {
      // remove the events
      if (m_ContainerWindow != null)
      {
        m_ContainerWindow.Invalidated -= new InvalidateEventHandler(m_ContainerWindow_Invalidated);
        m_ContainerWindow.SizeChanged -= new EventHandler(m_ContainerWindow_SizeChanged);
        // Clearing the reference makes a second call a no-op.
        m_ContainerWindow = null;
      }

    }
    /// <summary>
    /// reaction on the resize event of the parent instrument window
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void m_ContainerWindow_SizeChanged(object sender, EventArgs e)
    {
      bool bChanged = false;
      Size size = Size;

      if (size.Width != m_ContainerWindow.Width)
      {
        size.Width = m_ContainerWindow.Width;
        bChanged = true;
      }

      if (size.Height != m_ContainerWindow.Height)
      {
        size.Height = m_ContainerWindow.Height;
        bChanged = true;
      }
      if (bChanged == true)
      {
        // Assigned only on a change, because the Size setter resizes the COM window and rebuilds
        // the window region.
        Size = size;
      }

    }

    internal bool CaptureSet
    {
      set
      {
        if (m_TransparentWin32Window != null)
        {
          m_TransparentWin32Window.set_CaptureSet(value ? 1 : 0, m_ContainerWindow.Cursor.Handle.ToInt32());
        }
      }
    }
    #endregion

    #region private methods

    /// <summary>
    /// reaction on the invalidated event of the parent instrument window
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void m_ContainerWindow_Invalidated(object sender, InvalidateEventArgs e)
    {
      if (this.AllowInvalidate == false)
        return;

      if (m_TransparentWin32Window == null)
        return;

      // Skipped when there is nothing to draw or the area is empty.
      if ((ItemList.Count <= 0) || (e.InvalidRect == Rectangle.Empty))
        return;

      Rectangle rect = e.InvalidRect;
      Region rgn = new Region(rect);
      IScrollManager scrollManager = (((this.m_ContainerWindow.InstrumentContainer.ContainerWindow) as ContainerWindow).ScrollManager);
      // The rectangle is in client coordinates; adding the offset moves it into content
      // coordinates, which InvalidateRegion subtracts again.
      rgn.Translate(scrollManager.ScrollOffset.X, scrollManager.ScrollOffset.Y);
      InvalidateRegion(rgn);
      rgn.Dispose();
    }
    #endregion

    #region ITransparentWindow Members

    /// <summary>
    /// Calls the Bring To Front method of the COMPonent
    /// </summary>
    public void BringToFront()
    {
      if (m_TransparentWin32Window != null)
        m_TransparentWin32Window.BringToFront();
    }

    #endregion

    #region IWindow Members

    /// <summary>
    /// Gets the Location of the Transparent Window ( (0,0) )
    /// </summary>
    public Point Location
    {
      // Always at the container's origin, covering its client area.
      get { return new Point(0, 0); }
    }

    /// <summary>
    ///  Sets or Gets the Size of the transparent window
    /// </summary>
    public Size Size
    {
      get
      {
        return m_Size;
      }
      set
      {
        // Stored even without a COM window, so the getter always returns the last value set.
        m_Size = value;
        if (m_TransparentWin32Window != null)
        {
          m_TransparentWin32Window.SetSize(m_Size.Width, m_Size.Height);
          if (m_WindowRegion != null)
          {
            m_WindowRegion.Dispose();
          }

          // The region always spans the full overlay from (0,0).
          m_WindowRegion = new Region(new Rectangle(0, 0, m_Size.Width, m_Size.Height));

          // create the new handle for the window, to rescale this one. With a successful
          // SetWindowRgn the system owns the region handle, so it is not kept to be deleted.
          Win32.SetWindowRgn(Handle, m_WindowRegion.GetHrgn(Graphics), false);
        }
      }
    }

    /// <summary>
    /// Gets or sets the object that controls the default HRgn Object
    /// </summary>
    private IntPtr DefaultHRgn
    {
      get
      {
        return m_DefaultHrgn;
      }
      set
      {

        // Any earlier handle is deleted before the new one is stored; a zero value only clears.
        if (m_DefaultHrgn != IntPtr.Zero)
        {
          Win32.DeleteObject(m_DefaultHrgn);
          m_DefaultHrgn = IntPtr.Zero;
        }

        if (value != IntPtr.Zero)
        {
          m_DefaultHrgn = value;
        }
      }
    }

    /// <summary>
    /// Gets the grapics for the transparent window
    /// </summary>
    private Graphics Graphics
    {
      get
      {
        // Created once and cached; after dispose it is not created again and may be null.
        if (!m_Disposed && m_gfx == null)
        {
          m_gfx = Graphics.FromHwnd(this.Handle);
        }

        return m_gfx;
      }
    }

    /// <summary>
    /// Gets the handle for the transparent window
    /// </summary>
    public IntPtr Handle
    {
      get
      {
        // The native handle is read once and cached.
        if ((m_TransparentWin32Window != null) && (m_Handle == IntPtr.Zero))
        {
          m_Handle = new IntPtr(m_TransparentWin32Window.Handle);
        }
        return m_Handle;
      }
    }
    /// <summary>
    /// Gets / Sets the visibility of the transparent window
    /// </summary>
    public bool Visible
    {
      get
      {
        return m_bVisible;
      }
      // A value equal to the current state does nothing.
      set
      {
        if (value == true && m_bVisible == false)
        {
          // show the window at initializate
          ShowWindow(m_ContainerWindow.TransparentWindow.Handle, 5);
          m_bVisible = value;

        }
        else if (value == false && m_bVisible == true)
        {
          // hide the window at the end
          ShowWindow(Handle, 0);
          if (m_ContainerWindow != null)
          {
            // if the window is visible, invalidate it for one 
            // time to bring up res controls
            if (m_ContainerWindow.Visible == true)
            {
              // Invalidate and Update force a synchronous repaint so the content the overlay
              // covered is drawn again right away.
              m_ContainerWindow.Invalidate();
              m_ContainerWindow.Update();
            }
          }
          m_bVisible = value;
        }
      }
    }
    /// <summary>
    /// gets or sets the cursor for the container window
    /// </summary>
    public Cursor Cursor
    {
      get
      {
        return Cursors.Default;
      }
      // The setter ignores the value and the getter always returns the default cursor.
      set
      {
      }
    }
    /// <summary>
    /// Gets the size of the parent instrument window
    /// </summary>
    public Size ParentWindowSize
    {
      get
      {
        Size ret = Size.Empty;

        // Empty when there is no container or it is hidden.
        if ((m_ContainerWindow != null) && (m_ContainerWindow.Visible == true))
        {
          ret = m_ContainerWindow.Size;
        }
        return ret;
      }
    }

    #endregion

    #region ITransparentDrawingSupport Members
    /// <summary>
    /// allows the drawing of additional items to the transparent window
    /// </summary>
    /// <param name="hdc"></param>
    public void Draw(int hdc)
    {
      if (ItemList.Count > 0)
      {
        // Wraps the device context the component supplies; disposing the Graphics does not release
        // that DC.
        Graphics gfx = Graphics.FromHdc(new IntPtr(hdc));
        // Enumerates in ascending priority, so higher priorities are drawn later and end up on
        // top.
        foreach (List<TopWindowElement> lstEl in ItemList.Values)
        {
          foreach (TopWindowElement twe in lstEl)
          {
            twe.Draw(gfx);
          }
        }
        gfx.Dispose();
      }
    }

    public Point ScrollOffset
    {
      get
      {
        return m_ContainerWindow.ScrollManager.ScrollOffset;
      }
    }

    public bool UseBltImage
    {
      get
      {
        bool retValue = false;

        if (m_TransparentWin32Window != null)
        {
          retValue = m_TransparentWin32Window.UseBltImage == 1 ? true : false;
        }
        return retValue;
      }
      set
      {
        if (m_TransparentWin32Window != null)
        {
          if (value == true)
          {
            // if the user sets to true has real reason that we
            // copy the container before the other items
            // i.E. Resize Handler
            m_TransparentWin32Window.UseBltImage = 1;
          }
          else
          {
            // Elements at priority 875 keep blitting turned on; setting false takes effect only
            // when that bucket is absent or empty.
            bool bSetToFalse = true;
            List<TopWindowElement> twe;
            if ((ItemList.TryGetValue(875, out twe) == true) && (twe.Count > 0))
            {
              // it is reset only if no transparent elements are in the zlist
              bSetToFalse = false;
            }
            if (bSetToFalse == true)
            {
              m_TransparentWin32Window.UseBltImage = 0;
            }

          }
        }
      }
    }


    public void RestoreClip(Region rgn)
    {
      if (rgn == null)
        return;

      if (m_TransparentWin32Window == null)
        return;
    }

    public void SetClip(Region rgn)
    {
      if (rgn == null)
        return;

      if (m_TransparentWin32Window == null)
        return;

      // The window region minus the given area, so the overlay is clipped out over it.
      Region r = m_WindowRegion.Clone();
      r.Exclude(rgn);

      // create the new handle for the window, to rescale this one
      IntPtr newHrgn = r.GetHrgn(Graphics);

      // GetWindowRgn copies the window region into an existing region handle.
      IntPtr windowRegion = m_WindowRegion.GetHrgn(Graphics);
      Win32.GetWindowRgn(Handle, windowRegion);
      Win32.SetWindowRgn(Handle, newHrgn, true);
      Win32.SetWindowRgn(Handle, windowRegion, true);
      r.Dispose();


    }

    #endregion
  }
}
