/*
 * Keeps track of game processes this program starts, so it can later close or tile their windows
 * without touching unrelated processes. Track records each id with its start time and full path,
 * and Open checks all three before CloseAll or Arrange use a process. Tile holds the grid
 * arithmetic for Arrange.
 */
using System.Runtime.InteropServices;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Diagnostics;
using System.ComponentModel;
using System.IO;

namespace NroAccountManager;
public sealed class GameWindows
{
    readonly List<Entry> owned = new List<Entry>();
    /// <summary>
    /// The start time and path identify the process beyond its id, because the system can give the
    /// same id to a new process.
    /// </summary>
    sealed class Entry { public int Id; public DateTime Started; public string Path; }
    [DllImport("user32.dll")] static extern bool MoveWindow(IntPtr window,int x,int y,int width,int height,bool repaint);

    public void Track(int id,string executable)
    {
        using(var p=Process.GetProcessById(id)) 
        owned.Add(new Entry{Id=id,Started=p.StartTime,Path=Path.GetFullPath(executable)});
    }
    static string ExecutablePath(Process process)
    {
        // Only a null reference is handled here; other failures from MainModule go to the caller.
        try{var module=process.MainModule;return module==null?null:module.FileName;}
        catch(NullReferenceException){return null;}
    }
    Process Open(Entry entry)
    {
        Process p=null;
        try
        {
            p=Process.GetProcessById(entry.Id);
            // A process id can be reused, so the start time and path recorded by Track must both
            // still match. Otherwise, or when reading them fails, the process is disposed and null
            // is returned.
            if(!p.HasExited&&p.StartTime==entry.Started&&
                string.Equals(ExecutablePath(p),entry.Path,StringComparison.OrdinalIgnoreCase))return p;
        }
        catch(ArgumentException){}catch(InvalidOperationException){}catch(Win32Exception){}
        p?.Dispose();
        return null;
    }
    /// <summary>
    /// Counts only processes that accepted the close request; their entries stay in the list.
    /// </summary>
    public int CloseAll(){var n=0;foreach(var entry in owned) using(var p=Open(entry))if(p!=null&&p.CloseMainWindow())n++;return n;}
    public static Rectangle Tile(Rectangle area,int width,int height,int index,int count=1)
    {
        // Makes a near-square grid: a count of 5 gives 3 columns and 2 rows, so in a 1200x800 area
        // each cell is 400x400 and index 4 lands at (Left+400, Top+400).
        var columns=Math.Max(1,(int)Math.Ceiling(Math.Sqrt(count)));
        var rows=(count+columns-1)/columns;
        var cellWidth=area.Width/columns;
        var cellHeight=area.Height/rows;
        // Adds 16 and 39 to the requested size, then caps each at the cell size.
        width=Math.Min(width+16,cellWidth);height=Math.Min(height+39,cellHeight);
        return new Rectangle(area.Left+index%columns*cellWidth,
            area.Top+index/columns*cellHeight,width,height);
    }
    public int Arrange(Rectangle area,int width,int height)
    {
        var index=0;
        var processes=owned.Select(Open).Where(p=>p!=null).ToList();
        try
        {
            foreach(var p in processes)
            {
                if(p.HasExited||p.MainWindowHandle==IntPtr.Zero)continue;
                // The grid is sized for every opened process, including skipped ones, while index
                // counts only moved windows and is returned.
                var r=Tile(area,width,height,index++,processes.Count);
                MoveWindow(p.MainWindowHandle,r.X,r.Y,r.Width,r.Height,true);
            }
        }
        finally{foreach(var process in processes)process.Dispose();}
        return index;
    }
    public static bool IsRunning(string executable)
    {
        // Finds candidates by file name, then keeps only those whose full path matches, ignoring
        // case.
        foreach(var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(executable)))
            using(p)try{if(string.Equals(ExecutablePath(p),executable,StringComparison.OrdinalIgnoreCase))return true;}
            catch(InvalidOperationException){}catch(Win32Exception){}
        return false;
    }
}
