/*
 * Tracks windows that this code has hidden, keyed by handle, so that each one can be restored
 * later. Before changing a window it saves the window's extended style, process, title, window
 * rectangle and normal placement. There are two ways to hide: a full hide (SW_HIDE), or a
 * taskbar-only hide that sets the tool-window bit 0x80 and clears the 0x00040000 bit in one style
 * write. A window stays tracked only if a check afterwards shows the change took effect. SaveState
 * and LoadState mirror the table to hidden.json so hides survive a restart, and Reap drops handles
 * that are no longer windows. The Enforce methods re-hide windows that reappear, ProbeProcs
 * classifies each process from one window enumeration, and the Unhide and Restore paths undo the
 * changes, using the saved placement when RestorePos is true.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Web.Script.Serialization;

namespace TrayDock {
  public static class WindowHider {
    /// <summary>
    /// When false, restored windows are only shown and never moved or resized; when true, Restore
    /// and UnhideProc reapply the saved placement, falling back to the saved rectangle.
    /// </summary>
    public static bool RestorePos = true;
    /// <summary>
    /// Each entry means this code changed that window and owes it a restore. An entry is removed on
    /// restore or release, when its handle stops being a window, or when hiding it failed.
    /// </summary>
    private static readonly Dictionary<IntPtr, Rec> _recs = new Dictionary<IntPtr, Rec>();
    /// <summary>
    /// Ex is the extended style before hiding, and Full separates a full hide from a taskbar-only
    /// hide. X/Y/W/Hh come from GetWindowRect; PlX/PlY/PlW/PlH and ShowCmd come from
    /// WINDOWPLACEMENT. Title is read later by RevealSwitchedDocs.
    /// </summary>
    private class Rec {
      public IntPtr H; public int Ex; public bool Full; public int Pid; public string Proc;
      public int X, Y, W, Hh; public string Title;
      public int ShowCmd; public int PlX, PlY, PlW, PlH;
    }

    // hidden.json — 감추기 목록(hwnd + 원래 위치) 저장 → 재시작 후에도 복원 가능
    private static string StatePath {
      get { return Path.Combine(Store.Dir, "hidden.json"); }
    }
    /// <summary>
    /// Mirror of Rec used only for hidden.json. The handle is stored as a 64-bit number and turned
    /// back into an IntPtr by LoadState.
    /// </summary>
    public class HiddenRec {
      public long H; public int Ex; public bool Full; public int Pid; public string Proc;
      public int X, Y, W, Hh; public string Title;
      public int ShowCmd; public int PlX, PlY, PlW, PlH;
    }
    /// <summary>
    /// Rewrites hidden.json from every current entry, creating Store.Dir first if needed, and
    /// writes UTF-8 without a byte-order mark. Any exception is swallowed, so callers get no signal
    /// that the write failed.
    /// </summary>
    public static void SaveState() {
      try {
        var list = new List<HiddenRec>();
        foreach (var r in _recs.Values) {
          list.Add(new HiddenRec { H = r.H.ToInt64(), Ex = r.Ex, Full = r.Full, Pid = r.Pid, Proc = r.Proc,
            X = r.X, Y = r.Y, W = r.W, Hh = r.Hh, ShowCmd = r.ShowCmd,
            PlX = r.PlX, PlY = r.PlY, PlW = r.PlW, PlH = r.PlH, Title = r.Title });
        }
        Directory.CreateDirectory(Store.Dir);
        string json = new JavaScriptSerializer().Serialize(list);
        File.WriteAllText(StatePath, json, new System.Text.UTF8Encoding(false));
      } catch {}
    }
    /// <summary>
    /// Merges the saved list into _recs, overwriting entries that have the same handle. A missing
    /// file, a null list or a parse error leaves the table unchanged, because all exceptions are
    /// swallowed before the loop starts.
    /// </summary>
    public static void LoadState() {
      try {
        if (!File.Exists(StatePath)) return;
        string json = File.ReadAllText(StatePath, System.Text.Encoding.UTF8);
        var list = new JavaScriptSerializer().Deserialize<List<HiddenRec>>(json);
        if (list == null) return;
        for (int i = 0; i < list.Count; i++) {
          var h = new IntPtr(list[i].H);
          // A saved handle is loaded only while IsWindow still accepts it; entries for closed
          // windows are silently dropped.
          if (!Native.IsWindow(h)) continue;
          _recs[h] = new Rec { H = h, Ex = list[i].Ex, Full = list[i].Full, Pid = list[i].Pid, Proc = list[i].Proc,
            X = list[i].X, Y = list[i].Y, W = list[i].W, Hh = list[i].Hh, ShowCmd = list[i].ShowCmd,
            PlX = list[i].PlX, PlY = list[i].PlY, PlW = list[i].PlW, PlH = list[i].PlH, Title = list[i].Title };
        }
      } catch {}
    }
    /// <summary>
    /// Calls Reap first, so the count covers only tracked windows that still exist.
    /// </summary>
    public static int Count { get { Reap(); return _recs.Count; } }

    // 닫힌 창 정리
    private static void Reap() {
      // Dead handles are collected first and removed afterwards, because a Dictionary cannot be
      // modified while its keys are being enumerated.
      var dead = new List<IntPtr>();
      foreach (var h in _recs.Keys) if (!Native.IsWindow(h)) dead.Add(h);
      for (int i = 0; i < dead.Count; i++) _recs.Remove(dead[i]);
    }
    /// <summary>
    /// Fallback used by UnhideProc and ReleaseProc for records that have no Proc: compares the
    /// window's current process name without regard to case.
    /// </summary>
    private static bool SameProc(IntPtr h, string proc) {
      var w = Windows.Describe(h);
      return string.Equals(w.ProcName, proc, StringComparison.OrdinalIgnoreCase);
    }
    // 이 프로세스가 매니저에 감춰진 상태인지
    public static bool IsHiddenProc(string proc) {
      // Returns true if any record belongs to proc. Otherwise it checks the live windows: a
      // visible window carrying the tool-window bit counts as hidden. If windows exist but none is
      // visible, the result is also true. Example: two windows, both invisible, leave anyVis
      // false, so the result is true. With no windows at all the result is false.
      Reap();
      foreach (var r in _recs.Values) if (r.Proc != null && string.Equals(r.Proc, proc, StringComparison.OrdinalIgnoreCase)) return true;
      var wins = Windows.AllOf(proc);
      bool anyVis = false;
      for (int i = 0; i < wins.Count; i++) {
        var h = wins[i].Hwnd;
        if (!Native.IsWindowVisible(h)) continue;
        anyVis = true;
        if ((Native.GetExStyle(h) & Native.WS_EX_TOOLWINDOW) != 0) return true;
      }
      if (wins.Count > 0) return !anyVis;
      return false;
    }
    public static bool IsHiddenWindow(IntPtr h) { Reap(); return _recs.ContainsKey(h); }

    // proc 단일 감추기 (호환용)
    public static int HideProc(string proc, string mode) { int f; return HideProc(proc, mode, out f); }

    // ---------- 전수조사(Enumerate-All) 기반 감추기 ----------
    // 여러 프로세스를 '단일 전수조사 1회'로 처리한다. UWP/WinUI 껍질(ApplicationFrameWindow)은
    // 뒤의 실제 프로세스로 해석해 대상에 포함한다.
    public static int HideMany(List<string> procs, string mode, out int found) {
      // found counts the candidate windows; the return value counts only those that really ended
      // up hidden. The two differ when ShowWindow or the style write does not take effect.
      found = 0;
      int n = 0;
      if (procs == null || procs.Count == 0) return 0;
      var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      for (int i = 0; i < procs.Count; i++) if (!string.IsNullOrEmpty(procs[i])) set.Add(procs[i]);
      if (set.Count == 0) return 0;
      // Any mode other than "taskbar", including null, means a full hide.
      bool full = (mode != "taskbar");
      int foundLocal = 0;
      // Maps PID to process name for this one enumeration, so ProcNameCached runs once per process
      // however many windows that process owns.
      var cache = new Dictionary<int, string>();
      Native.EnumWindows(delegate(IntPtr h, IntPtr l) {
        // Untitled windows, skip classes and helper windows are never candidates.
        if (Native.GetWindowTextLength(h) == 0) return true;
        string cls = Native.ClassOf(h);
        if (Windows.IsSkipClass(cls)) return true;
        if (Windows.IsHelperWindow(cls, Native.TitleOf(h))) return true;
        uint pid; Native.GetWindowThreadProcessId(h, out pid);
        int p = (int)pid;
        string nm;
        if (!cache.TryGetValue(p, out nm)) { nm = Windows.ProcNameCached(p); cache[p] = nm; }
        // If the owner's name is unknown or not wanted, only an ApplicationFrameWindow gets a
        // second chance: it is resolved through Windows.Describe, and the hosted name becomes
        // Proc. Pid still records the frame's own process.
        if (nm.Length == 0 || !set.Contains(nm)) {
          if (!string.Equals(cls, "ApplicationFrameWindow", StringComparison.OrdinalIgnoreCase)) return true;
          var w = Windows.Describe(h);
          if (w.ProcName.Length == 0 || !set.Contains(w.ProcName)) return true;
          nm = w.ProcName;
        }
        // Windows that are already tracked are left alone, so their pre-hide snapshot is never
        // overwritten with values taken from the hidden state.
        if (_recs.ContainsKey(h)) return true;
        if (!Native.IsWindowVisible(h)) return true;
        int ex = Native.GetExStyle(h);
        // In taskbar mode, a window that already has the tool-window bit has nothing to change, so
        // it is neither counted nor recorded.
        if (!full && (ex & Native.WS_EX_TOOLWINDOW) != 0) return true;
        foundLocal++;
        var r = new Rec { H = h, Full = full };
        r.Ex = ex;
        r.Pid = p;
        r.Proc = nm;
        RECT rc;
        // If GetWindowRect or GetWindowPlacement fails, the fields stay zero. Restore and
        // UnhideProc test W > 0 and PlW > 0 before reusing them.
        if (Native.GetWindowRect(h, out rc)) { r.X = rc.Left; r.Y = rc.Top; r.W = rc.Right - rc.Left; r.Hh = rc.Bottom - rc.Top; }
        r.Title = Native.TitleOf(h);
        WINDOWPLACEMENT pl = new WINDOWPLACEMENT();
        // GetWindowPlacement needs length set to the structure size before the call.
        pl.length = Marshal.SizeOf(typeof(WINDOWPLACEMENT));
        if (Native.GetWindowPlacement(h, ref pl)) {
          r.ShowCmd = pl.showCmd;
          r.PlX = pl.rcNormalPosition.Left;    r.PlY = pl.rcNormalPosition.Top;
          r.PlW = pl.rcNormalPosition.Right - pl.rcNormalPosition.Left;
          r.PlH = pl.rcNormalPosition.Bottom - pl.rcNormalPosition.Top;
        }
        // The record is stored before the window is changed and removed again below if the check
        // fails.
        _recs[h] = r;
        bool ok;
        // A full hide is verified by visibility. A taskbar hide sets 0x80 and clears 0x00040000 in
        // one write, then checks that 0x80 stuck. Example: ex 0x00040100 becomes 0x00040180, which
        // becomes 0x00000180 once the 0x00040000 bit is cleared.
        if (full) { Native.ShowWindow(h, Constants.SW_HIDE); ok = !Native.IsWindowVisible(h); }
        else { Native.SetExStyleEx(h, (ex | Native.WS_EX_TOOLWINDOW) & ~0x00040000); ok = ((Native.GetExStyle(h) & Native.WS_EX_TOOLWINDOW) != 0); }
        if (!ok) { _recs.Remove(h); return true; }   // 숨기지 못한 창은 추적하지 않음
        n++;
        return true;
      }, IntPtr.Zero);
      // HideMany never calls SaveState, so the caller must save for these hides to survive a
      // restart.
      found = foundLocal;
      return n;
    }

    // 핸들 목록 감추기 — 이미 기록된 창은 기록을 갱신해 다시 감춘다
    public static int HideHandles(List<IntPtr> handles, string mode, out int found) {
      found = 0;
      int n = 0;
      // Unlike HideMany, handles that are already tracked are processed again, which refreshes
      // their record and hides them again.
      if (handles == null || handles.Count == 0) return 0;
      bool full = (mode != "taskbar");
      for (int i = 0; i < handles.Count; i++) {
        IntPtr h = handles[i];
        if (h == IntPtr.Zero) continue;
        // Handles that are no longer windows are purged from the table and skipped.
        if (!Native.IsWindow(h)) { _recs.Remove(h); continue; }
        Rec old;
        bool had = _recs.TryGetValue(h, out old);
        // A tracked window that is still invisible counts as found, but nothing is redone and n is
        // not increased.
        if (had && !Native.IsWindowVisible(h)) { found++; continue; }
        // A tracked window keeps its old Ex, so the style this code added is never saved as the
        // window's original style.
        int ex = had ? old.Ex : Native.GetExStyle(h);
        // Only untracked windows that already carry the tool-window bit are skipped in taskbar
        // mode.
        if (!full && !had && (ex & Native.WS_EX_TOOLWINDOW) != 0) continue;
        found++;
        // The old record object is reused, so its Proc survives, while the rectangle, placement,
        // title and mode are refreshed from the window's current values.
        var r = had ? old : new Rec();
        r.H = h;
        r.Ex = ex;
        r.Full = full;
        uint rpid; Native.GetWindowThreadProcessId(h, out rpid);
        r.Pid = (int)rpid;
        // A record without a process name gets the name of the window's process as its Proc, and
        // the name-based lookups (UnhideProc, ReleaseProc, IsHiddenProc) later match it under it.
        if (string.IsNullOrEmpty(r.Proc)) r.Proc = Windows.ProcNameCached(r.Pid);
        RECT rc;
        if (Native.GetWindowRect(h, out rc)) { r.X = rc.Left; r.Y = rc.Top; r.W = rc.Right - rc.Left; r.Hh = rc.Bottom - rc.Top; }
        r.Title = Native.TitleOf(h);
        WINDOWPLACEMENT pl = new WINDOWPLACEMENT();
        pl.length = Marshal.SizeOf(typeof(WINDOWPLACEMENT));
        if (Native.GetWindowPlacement(h, ref pl)) {
          r.ShowCmd = pl.showCmd;
          r.PlX = pl.rcNormalPosition.Left;    r.PlY = pl.rcNormalPosition.Top;
          r.PlW = pl.rcNormalPosition.Right - pl.rcNormalPosition.Left;
          r.PlH = pl.rcNormalPosition.Bottom - pl.rcNormalPosition.Top;
        }
        _recs[h] = r;
        bool ok;
        if (full) { Native.ShowWindow(h, Constants.SW_HIDE); ok = !Native.IsWindowVisible(h); }
        else { Native.SetExStyleEx(h, (ex | Native.WS_EX_TOOLWINDOW) & ~0x00040000); ok = ((Native.GetExStyle(h) & Native.WS_EX_TOOLWINDOW) != 0); }
        // A failure on a new window drops its record; a failure on a window that was already
        // tracked keeps the old record.
        if (!ok && !had) _recs.Remove(h);
        else if (ok) n++;
      }
      // Saves whenever anything was found, even if nothing new was hidden.
      if (n > 0 || found > 0) SaveState();
      return n;
    }

    // 표시 중인 창을 전수조사 1회로 훑어 프로세스별 창 수를 센다.
    public static Dictionary<string, int> WindowProcesses() {
      // Counts visible, titled, non-helper windows per process name, ignoring case. The helper
      // test is given an empty title, and frame windows count under their own process, not the
      // hosted one.
      var res = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
      var cache = new Dictionary<int, string>();
      Native.EnumWindows(delegate(IntPtr h, IntPtr l) {
        if (!Native.IsWindowVisible(h)) return true;
        if (Native.GetWindowTextLength(h) == 0) return true;
        string cls = Native.ClassOf(h);
        if (Windows.IsSkipClass(cls)) return true;
        if (Windows.IsHelperWindow(cls, "")) return true;
        uint pid; Native.GetWindowThreadProcessId(h, out pid);
        int p = (int)pid;
        string nm;
        if (!cache.TryGetValue(p, out nm)) { nm = Windows.ProcNameCached(p); cache[p] = nm; }
        if (nm.Length == 0) return true;
        // TryGetValue leaves c at 0 for a new name, so the first window sets the count to 1.
        int c; res.TryGetValue(nm, out c); res[nm] = c + 1;
        return true;
      }, IntPtr.Zero);
      return res;
    }

    // 프로세스(PID) 하나의 상태: 0 없음 / 1 트레이됨 / 2 안트레이
    public static int StateOfPid(int pid) {
      // Returns 0 when the PID has no windows, 1 when at least one is visible and 2 when all are
      // invisible. Example: three windows, none visible, gives 2.
      var wins = Windows.AllOfPid(pid);
      if (wins.Count == 0) return 0;
      int visible = 0;
      for (int i = 0; i < wins.Count; i++) if (Native.IsWindowVisible(wins[i].Hwnd)) visible++;
      if (visible <= 0) return 2;
      return 1;
    }
    public static int StateOf(string proc) {
      // Wrapper for a single name; the lookup ignores case because res is built with
      // OrdinalIgnoreCase. A null or empty name yields 0.
      var m = ProbeProcs(new List<string> { proc });
      int st; return m.TryGetValue(proc, out st) ? st : 0;
    }
    // 여러 프로세스를 한 번의 전수조사로 상태 판정 → {프로세스명: 0 없음 | 1 트레이됨 | 2 안트레이}
    public static Dictionary<string, int> ProbeProcs(List<string> procs) {
      var res = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
      if (procs == null || procs.Count == 0) return res;
      HashSet<string> want = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      for (int i = 0; i < procs.Count; i++) if (!string.IsNullOrEmpty(procs[i])) want.Add(procs[i]);
      if (want.Count == 0) return res;

      // Per-name counters filled by one enumeration. Unlike WindowProcesses, invisible windows are
      // counted too, so hidden work windows can be told apart from none at all.
      var total = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
      var visible = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);   // 타이틀 있는  표시 중 창
      var tool = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);      // 작업표시줄 제거된 창
      var bigHidden = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase); // 실제 작업창 크기의 숨은 창(복원 가능)
      var bigVisible = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
      var cache = new Dictionary<int, string>();
      Native.EnumWindows(delegate(IntPtr h, IntPtr l) {
        if (Native.GetWindowTextLength(h) == 0) return true;
        string cls = Native.ClassOf(h);
        if (Windows.IsSkipClass(cls)) return true;
        if (Windows.IsHelperWindow(cls, Native.TitleOf(h))) return true;
        uint pid; Native.GetWindowThreadProcessId(h, out pid);
        int p = (int)pid;
        string nm;
        if (!cache.TryGetValue(p, out nm)) { nm = Windows.ProcNameCached(p); cache[p] = nm; }
        if (nm.Length == 0) return true;
        if (!want.Contains(nm)) {
          // UWP/WinUI 껍질(ApplicationFrameWindow)은 뒤의 실제 프로세스로 해석해 세어준다 — HideMany의 대상 해석과 동일
          if (!string.Equals(cls, "ApplicationFrameWindow", StringComparison.OrdinalIgnoreCase)) return true;
          var w = Windows.Describe(h);
          if (w.ProcName.Length == 0 || !want.Contains(w.ProcName)) return true;
          nm = w.ProcName;
        }
        int c;
        total.TryGetValue(nm, out c); total[nm] = c + 1;
        bool curVis = Native.IsWindowVisible(h);
        if (curVis) { int vv; visible.TryGetValue(nm, out vv); visible[nm] = vv + 1; }
        if ((Native.GetExStyle(h) & Native.WS_EX_TOOLWINDOW) != 0) { int tt; tool.TryGetValue(nm, out tt); tool[nm] = tt + 1; }
        RECT rr;
        // A window is "big" only when GetWindowRect succeeds and the window is at least 200 wide
        // and 150 tall. Example: a 640x480 window counts; a 180x400 one does not.
        bool big = Native.GetWindowRect(h, out rr) && (rr.Right - rr.Left) >= 200 && (rr.Bottom - rr.Top) >= 150;
        if (big) {
          if (curVis) { int bb; bigVisible.TryGetValue(nm, out bb); bigVisible[nm] = bb + 1; }
          else { int bb; bigHidden.TryGetValue(nm, out bb); bigHidden[nm] = bb + 1; }
        }
        return true;
      }, IntPtr.Zero);

      // Names that were wanted but never seen keep all counters at 0 and get state 0. Example: one
      // hidden 800x600 window plus one visible 100x50 window gives t=2, bv=0, bh=1, so the state
      // is 2.
      foreach (var nm in want) {
        int t, v, tl, bh, bv;
        total.TryGetValue(nm, out t); visible.TryGetValue(nm, out v); tool.TryGetValue(nm, out tl);
        bigHidden.TryGetValue(nm, out bh); bigVisible.TryGetValue(nm, out bv);
        int st;
        if (t == 0) st = 0;                                // 없음
        else if (bv > 0) st = 1;                           // 실제 작업창이 표시 중 = 트레이됨
        else if (bh > 0) st = 2;                           // 숨겨진 작업창이 남음 = 안트레이
        else if (v > 0) st = 1;                            // 표시된 창은 전부 소형(도구창/잔재) → 트레이됨(감추기 대상 아님)
        else st = 2;                                       // 전부 숨김 + 큰 창 없음 = 안트레이(토글로 복원 가능)
        res[nm] = st;
      }
      return res;
    }

    // 단일 프로세스 감추기
    public static int HideProc(string proc, string mode, out int found) {
      // Same per-window steps as HideMany, but over Windows.AllOf(proc) without the title, class
      // or helper filters, with Proc set to the name as passed. It does not call SaveState.
      found = 0;
      int n = 0;
      bool full = (mode != "taskbar");
      List<WindowInfo> wins = Windows.AllOf(proc);
      for (int i = 0; i < wins.Count; i++) {
        var h = wins[i].Hwnd;
        if (_recs.ContainsKey(h)) continue;
        if (!Native.IsWindowVisible(h)) continue;
        int ex = Native.GetExStyle(h);
        if (!full && (ex & Native.WS_EX_TOOLWINDOW) != 0) continue;
        found++;
        var r = new Rec { H = h, Full = full };
        r.Ex = ex;
        uint rpid; Native.GetWindowThreadProcessId(h, out rpid);
        r.Pid = (int)rpid;
        r.Proc = proc;
        RECT rc;
        if (Native.GetWindowRect(h, out rc)) { r.X = rc.Left; r.Y = rc.Top; r.W = rc.Right - rc.Left; r.Hh = rc.Bottom - rc.Top; }
        r.Title = Native.TitleOf(h);
        // WINDOWPLACEMENT(일반 위치/표시 상태) 저장 — 복원 시 원래 크기·상태로 되돌리기 위함
        WINDOWPLACEMENT pl = new WINDOWPLACEMENT();
        pl.length = Marshal.SizeOf(typeof(WINDOWPLACEMENT));
        if (Native.GetWindowPlacement(h, ref pl)) {
          r.ShowCmd = pl.showCmd;
          r.PlX = pl.rcNormalPosition.Left;    r.PlY = pl.rcNormalPosition.Top;
          r.PlW = pl.rcNormalPosition.Right - pl.rcNormalPosition.Left;
          r.PlH = pl.rcNormalPosition.Bottom - pl.rcNormalPosition.Top;
        }
        _recs[h] = r;
        bool ok;
        if (full) { Native.ShowWindow(h, Constants.SW_HIDE); ok = !Native.IsWindowVisible(h); }
        else { Native.SetExStyleEx(h, (ex | Native.WS_EX_TOOLWINDOW) & ~0x00040000); ok = ((Native.GetExStyle(h) & Native.WS_EX_TOOLWINDOW) != 0); }
        if (!ok) { _recs.Remove(h); continue; }      // 숨기지 못한 창은 추적하지 않음
        n++;
      }
      return n;
    }

    // 작업표시줄 항목 강제 표시 — 도구 창 속성을 지우고 SW_HIDE↔SW_SHOW로 한 번 건드려 항목 생성을 유도한다.
    private static void ForceShowInTaskbar(IntPtr h) {
      // Clears the tool-window bit. A visible window is then hidden and shown again after 50 ms,
      // keeping its minimized state, and SWP_FRAMECHANGED makes the changed style take effect.
      int ex = Native.GetExStyle(h);
      if ((ex & Native.WS_EX_TOOLWINDOW) == 0) return;                          // 도구 창 플래그 없음 — 항목 있음
      Native.SetExStyle(h, ex & ~Native.WS_EX_TOOLWINDOW);                      // TOOLWINDOW 제거
      if (Native.IsWindowVisible(h)) {
        bool wasMin = Native.IsIconic(h);
        Native.ShowWindow(h, Constants.SW_HIDE);             // 이미 보이는 창 → 내림(상태 변화)
        Thread.Sleep(50);
        Native.ShowWindow(h, wasMin ? Constants.SW_SHOWMINNOACTIVE : Constants.SW_SHOWNOACTIVATE);
      }
      Native.SetWindowPos(h, IntPtr.Zero, 0, 0, 0, 0, Constants.SWP_NOMOVE | Constants.SWP_NOSIZE | Constants.SWP_NOZORDER | Constants.SWP_NOACTIVATE | Constants.SWP_FRAMECHANGED);
    }

    // 감시(엔진 루프)용 기록 창 전용 집행 — 전수조사 없이 기록된 각 창만 살아 있는지/숨어 있는지 확인·되살아나면 즉시 재감추기.
    public static int EnforceRecorded() {
      // Checks only tracked windows, with no enumeration. The keys are copied because entries may
      // be removed inside the loop. n counts repairs, and the table is saved only when something
      // was repaired.
      Reap();
      int n = 0;
      List<IntPtr> keys = new List<IntPtr>(_recs.Keys);
      for (int i = 0; i < keys.Count; i++) {
        IntPtr h = keys[i];
        Rec r;
        if (!_recs.TryGetValue(h, out r)) continue;
        if (!Native.IsWindow(h)) { _recs.Remove(h); continue; }
        // A full-hide window that became visible is hidden again; no check follows here.
        if (r.Full) {
          if (Native.IsWindowVisible(h)) { Native.ShowWindow(h, Constants.SW_HIDE); n++; }
        } else {
          // taskbar 모드(도구 창 속성): 가시 창이 TOOLWINDOW를 잃으면 다시 부여
          if (Native.IsWindowVisible(h) && ((Native.GetExStyle(h) & Native.WS_EX_TOOLWINDOW) == 0)) {
            // Rebuilds the style from the saved Ex rather than the current style, so other
            // extended bits the window gained since are also reset.
            Native.SetExStyleEx(h, (r.Ex | Native.WS_EX_TOOLWINDOW) & ~0x00040000);
            n++;
          }
        }
      }
      if (n > 0) SaveState();
      return n;
    }
    // 감시용 재감추기 — 프로세스의 표시 중 창을 기록하고 다시 감춘다
    public static int EnforceProc(string proc, string mode) {
      // Unlike HideProc, windows that are already tracked but visible again are hidden again while
      // keeping their original record, and untracked visible windows are recorded before being
      // hidden.
      bool full = (mode != "taskbar");
      int n = 0;
      var wins = Windows.AllOf(proc);
      for (int i = 0; i < wins.Count; i++) {
        var h = wins[i].Hwnd;
        if (!Native.IsWindowVisible(h)) continue;
        int ex = Native.GetExStyle(h);
        if (!full && (ex & Native.WS_EX_TOOLWINDOW) != 0) continue;
        if (!_recs.ContainsKey(h)) {
          var r = new Rec { H = h, Full = full };
          r.Ex = ex;
          uint rp; Native.GetWindowThreadProcessId(h, out rp);
          r.Pid = (int)rp;
          r.Proc = proc;
          RECT rc;
          if (Native.GetWindowRect(h, out rc)) { r.X = rc.Left; r.Y = rc.Top; r.W = rc.Right - rc.Left; r.Hh = rc.Bottom - rc.Top; }
          r.Title = Native.TitleOf(h);
          WINDOWPLACEMENT wp = new WINDOWPLACEMENT();
          wp.length = Marshal.SizeOf(typeof(WINDOWPLACEMENT));
          if (Native.GetWindowPlacement(h, ref wp)) {
            r.ShowCmd = wp.showCmd;
            r.PlX = wp.rcNormalPosition.Left; r.PlY = wp.rcNormalPosition.Top;
            r.PlW = wp.rcNormalPosition.Right - wp.rcNormalPosition.Left;
            r.PlH = wp.rcNormalPosition.Bottom - wp.rcNormalPosition.Top;
          }
          _recs[h] = r;
        }
        // On failure the record is dropped even if the window was tracked before, unlike
        // HideHandles, which keeps old records.
        if (full) {
          Native.ShowWindow(h, Constants.SW_HIDE);
          // 숨기지 못한 창은 기록에서 뺀다
          if (Native.IsWindowVisible(h)) { _recs.Remove(h); continue; }
          n++;
        } else {
          Native.SetExStyleEx(h, (ex | Native.WS_EX_TOOLWINDOW) & ~0x00040000);
          if ((Native.GetExStyle(h) & Native.WS_EX_TOOLWINDOW) != 0) { n++; continue; }  // 성공 — 감시 대상 유지
          _recs.Remove(h);                                            // 수정 거부 — 추적하지 않음
        }
      }
      if (n > 0) SaveState();
      return n;
    }
    // proc 감추기 해제 — 기록된 창과 도구 창 속성이 남은 창을 복원
    public static int UnhideProc(string proc) {
      // Gathers targets as three parallel lists indexed together: the handle, the saved Ex, and
      // Full.
      int n = 0;
      Reap();
      var targets = new List<IntPtr>();
      var exes = new List<int>();
      var fulls = new List<bool>();
      foreach (var h in _recs.Keys) {
        Rec r = _recs[h];
        bool m = r.Proc != null ? string.Equals(r.Proc, proc, StringComparison.OrdinalIgnoreCase) : SameProc(h, proc);
        if (!m) continue;
        targets.Add(h); exes.Add(r.Ex); fulls.Add(r.Full);
      }
      // Adds untracked visible windows of proc that still carry the tool-window bit; Ex -1 marks
      // that only that bit should be cleared.
      var wins = Windows.AllOf(proc);
      for (int i = 0; i < wins.Count; i++) {
        var h = wins[i].Hwnd;
        if (!Native.IsWindowVisible(h)) continue;
        if ((Native.GetExStyle(h) & Native.WS_EX_TOOLWINDOW) == 0) continue;
        if (targets.Contains(h)) continue;
        targets.Add(h); exes.Add(-1); fulls.Add(false);
      }
      var maxedShow = new List<IntPtr>();   // windows that were maximized when hidden — maximized again at the end
      for (int i = 0; i < targets.Count; i++) {
        IntPtr h = targets[i];
        if (!Native.IsWindow(h)) { _recs.Remove(h); continue; }
        int ex = Native.GetExStyle(h);
        // Example: a saved Ex of 0x00040100 is written back exactly; with -1 and a current ex of
        // 0x00000180, the result is 0x100.
        if ((ex & Native.WS_EX_TOOLWINDOW) != 0) {
          int wantEx = exes[i] >= 0 ? exes[i] : (ex & ~Native.WS_EX_TOOLWINDOW);
          Native.SetExStyle(h, wantEx);
          n++;
        }
        // Windows that were fully hidden, or are invisible now, are shown without activation and
        // then placed.
        if (fulls[i] || !Native.IsWindowVisible(h)) {
          Rec rec;
          bool hadRec = _recs.TryGetValue(h, out rec);
          Native.ShowWindow(h, Constants.SW_SHOWNOACTIVATE);     // show without activating
          if (hadRec && rec.ShowCmd == Constants.SW_SHOWMAXIMIZED) maxedShow.Add(h);
          if (hadRec && RestorePos && rec.PlW > 0) ApplyPlacement(h, rec);  // exact saved size + position
          else Native.SetWindowPos(h, IntPtr.Zero, 0, 0, 0, 0, Constants.SWP_NOMOVE | Constants.SWP_NOSIZE | Constants.SWP_NOZORDER | Constants.SWP_NOACTIVATE | Constants.SWP_SHOWWINDOW);
          n++;
        }
        // The record is dropped whether or not any call above changed the window.
        _recs.Remove(h);
      }
      // Fallback: no usable visible window — restore the largest hidden one.
      bool needSweep = n > 0;
      // wins was taken before the loop, and its handles are tested for current visibility here. If
      // no visible window is at least 200x150, the largest invisible window with an area above
      // 40000 is restored and shown.
      if (!HasUsableVisibleWindow(wins)) {
        IntPtr best = IntPtr.Zero; long bestArea = 0;
        for (int i = 0; i < wins.Count; i++) {
          var h = wins[i].Hwnd;
          if (Native.IsWindowVisible(h)) continue;
          RECT rc;
          if (!Native.GetWindowRect(h, out rc)) continue;
          long area = (long)(rc.Right - rc.Left) * (rc.Bottom - rc.Top);
          if (area > bestArea) { bestArea = area; best = h; }
        }
        if (best != IntPtr.Zero && bestArea > 40000) {
          Native.ShowWindow(best, Constants.SW_RESTORE);
          Native.ShowWindow(best, Constants.SW_SHOWNOACTIVATE);
          Native.SetWindowPos(best, IntPtr.Zero, 0, 0, 0, 0, Constants.SWP_NOMOVE | Constants.SWP_NOSIZE | Constants.SWP_NOZORDER | Constants.SWP_NOACTIVATE | Constants.SWP_SHOWWINDOW);
          if (!targets.Contains(best)) targets.Add(best);
          needSweep = true;
          n++;
        }
      }
      // If no visible unowned or app window remains, show the hidden unowned windows.
      bool topStillVisible = false;
      // Looks for any visible window that is unowned or has the 0x00040000 bit. If none exists,
      // every invisible unowned window of proc is shown.
      for (int i = 0; i < wins.Count; i++) {
        IntPtr h = wins[i].Hwnd;
        if (Native.IsWindowVisible(h) && (Native.GetWindow(h, Constants.GW_OWNER) == IntPtr.Zero
            || (Native.GetExStyle(h) & 0x00040000) != 0)) { topStillVisible = true; break; }
      }
      if (!topStillVisible) {
        for (int i = 0; i < wins.Count; i++) {
          IntPtr h = wins[i].Hwnd;
          if (!Native.IsWindowVisible(h) && Native.GetWindow(h, Constants.GW_OWNER) == IntPtr.Zero) {
            Native.ShowWindow(h, Constants.SW_SHOWNOACTIVATE);
            if (!targets.Contains(h)) targets.Add(h);
            needSweep = true; n++;
          }
        }
      }
      // Runs only after something was restored: hides every visible target, waits 40 ms, then
      // shows every live target without activation, including targets that were not visible
      // before.
      if (needSweep && targets.Count > 0) {
        for (int i = 0; i < targets.Count; i++) if (Native.IsWindow(targets[i]) && Native.IsWindowVisible(targets[i]))
          Native.ShowWindow(targets[i], Constants.SW_HIDE);
        System.Threading.Thread.Sleep(40);
        for (int i = 0; i < targets.Count; i++) if (Native.IsWindow(targets[i]))
          Native.ShowWindow(targets[i], Constants.SW_SHOWNOACTIVATE);
      }
      // Runs last, so the hide/show pass above comes before these windows are maximized again.
      for (int i = 0; i < maxedShow.Count; i++) if (Native.IsWindow(maxedShow[i]))
        Native.ShowWindow(maxedShow[i], Constants.SW_MAXIMIZE);   // put maximized ones back
      // Saves even when n is 0.
      SaveState();
      return n;
    }
    // A usable visible window = visible and of real working size.
    private static bool HasUsableVisibleWindow(List<WindowInfo> wins) {
      // Uses the same 200x150 threshold as the big test in ProbeProcs.
      for (int i = 0; i < wins.Count; i++) {
        IntPtr h = wins[i].Hwnd;
        if (!Native.IsWindowVisible(h)) continue;
        RECT rc;
        if (!Native.GetWindowRect(h, out rc)) continue;
        if ((rc.Right - rc.Left) >= 200 && (rc.Bottom - rc.Top) >= 150) return true;
      }
      return false;
    }
    // proc의 감추기 기록만 제거(창은 그대로 둠)
    public static void ReleaseProc(string proc) {
      // Forgets matching records without touching the windows, which stay hidden or keep the
      // tool-window style. Saves only if something was removed.
      var rel = new List<IntPtr>();
      foreach (var h in _recs.Keys) {
        Rec r = _recs[h];
        bool m = r.Proc != null ? string.Equals(r.Proc, proc, StringComparison.OrdinalIgnoreCase) : SameProc(h, proc);
        if (!m) continue;
        rel.Add(h);
      }
      for (int i = 0; i < rel.Count; i++) _recs.Remove(rel[i]);
      if (rel.Count > 0) SaveState();
    }
    // 보이는 창 우선·가장 큰 창을 표시·활성화한 뒤 도구 창 속성 부여
    public static void ActivateProc(string proc) {
      // The score adds 1,000,000,000 for visible windows, so visibility usually wins and area
      // breaks ties. Example: a visible 300x200 window scores 1,000,060,000 and beats a hidden
      // 1920x1080 window at 2,073,600.
      var wins = Windows.AllOf(proc);
      if (wins.Count == 0) return;
      IntPtr best = IntPtr.Zero; long bestScore = -1;
      for (int i = 0; i < wins.Count; i++) {
        var h = wins[i].Hwnd;
        long area = 0; RECT rr;
        if (Native.GetWindowRect(h, out rr)) area = (long)(rr.Right - rr.Left) * (rr.Bottom - rr.Top);
        long score = area + (Native.IsWindowVisible(h) ? 1000000000L : 0L);   // 보이는 창 우선, 크기로 보조
        if (score > bestScore) { bestScore = score; best = h; }
      }
      if (best == IntPtr.Zero) return;
      if (!Native.IsWindowVisible(best)) Native.ShowWindow(best, Constants.SW_SHOW);
      if (Native.IsIconic(best)) Native.ShowWindow(best, Constants.SW_RESTORE);
      Native.SetWindowPos(best, IntPtr.Zero, 0, 0, 0, 0, Constants.SWP_SHOWWINDOW | Constants.SWP_NOMOVE | Constants.SWP_NOSIZE | Constants.SWP_NOZORDER | Constants.SWP_NOACTIVATE);
      Native.SetForegroundWindow(best);
      int ex = Native.GetExStyle(best);
      // Sets the tool-window bit and clears 0x00040000 without adding a record, so the window is
      // not tracked and Enforce does not maintain the change.
      if ((ex & Native.WS_EX_TOOLWINDOW) == 0) Native.SetExStyle(best, (ex | Native.WS_EX_TOOLWINDOW) & ~0x00040000);
    }
    public static int RestoreHandles(List<IntPtr> handles) {
      // Tracked handles go through Restore. Untracked invisible ones are shown, and untracked ones
      // with the tool-window bit have it cleared. n counts restores and shows but not style-only
      // clears, and the table is saved only when n > 0.
      int n = 0;
      if (handles == null) return 0;
      for (int i = 0; i < handles.Count; i++) {
        IntPtr h = handles[i];
        if (h == IntPtr.Zero || !Native.IsWindow(h)) continue;
        if (_recs.ContainsKey(h)) { Restore(h); n++; continue; }
        bool vis = Native.IsWindowVisible(h);
        if (!vis) { Native.ShowWindow(h, Constants.SW_SHOWNOACTIVATE); Native.SetWindowPos(h, IntPtr.Zero, 0, 0, 0, 0, Constants.SWP_NOMOVE | Constants.SWP_NOSIZE | Constants.SWP_NOZORDER | Constants.SWP_NOACTIVATE | Constants.SWP_SHOWWINDOW); n++; }
        int ex = Native.GetExStyle(h);
        if ((ex & Native.WS_EX_TOOLWINDOW) != 0) Native.SetExStyle(h, ex & ~Native.WS_EX_TOOLWINDOW);
      }
      if (n > 0) SaveState();
      return n;
    }
    private static void ApplyPlacement(IntPtr h, Rec r) {
      // A saved hidden or minimized state is replaced by SW_SHOWNOACTIVATE, so restoring never
      // leaves the window hidden or minimized. The rectangle is rebuilt from origin plus size: PlX
      // 100 with PlW 800 gives Right 900. Maximized windows get an explicit SW_MAXIMIZE
      // afterwards.
      WINDOWPLACEMENT wp = new WINDOWPLACEMENT();
      wp.length = Marshal.SizeOf(typeof(WINDOWPLACEMENT));
      wp.showCmd = (r.ShowCmd != Constants.SW_HIDE && r.ShowCmd != Constants.SW_SHOWMINIMIZED) ? r.ShowCmd : Constants.SW_SHOWNOACTIVATE;
      wp.rcNormalPosition.Left = r.PlX; wp.rcNormalPosition.Top = r.PlY;
      wp.rcNormalPosition.Right = r.PlX + r.PlW; wp.rcNormalPosition.Bottom = r.PlY + r.PlH;
      Native.SetWindowPlacement(h, ref wp);
      if (wp.showCmd == Constants.SW_SHOWMAXIMIZED) Native.ShowWindow(h, Constants.SW_MAXIMIZE);
    }
    private static void Restore(IntPtr h) {
      // A full hide tries, in order, the saved placement, then the saved window rectangle, then a
      // plain show. A taskbar hide writes back the saved Ex, and a visible window is hidden and
      // reshown after 60 ms, keeping its minimized state. Either way the record is removed, and no
      // save is made here.
      Rec r;
      if (!_recs.TryGetValue(h, out r)) return;
      if (!Native.IsWindow(h)) { _recs.Remove(h); return; }
      if (r.Full) {
        Native.ShowWindow(h, Constants.SW_RESTORE);
        Native.ShowWindow(h, Constants.SW_SHOWNOACTIVATE);          // show without activating
        if (RestorePos && r.PlW > 0) ApplyPlacement(h, r);          // exact saved placement
        else if (RestorePos && r.W > 0) Native.SetWindowPos(h, IntPtr.Zero, r.X, r.Y, r.W, r.Hh, Constants.SWP_NOZORDER | Constants.SWP_NOACTIVATE | Constants.SWP_SHOWWINDOW);
        else Native.SetWindowPos(h, IntPtr.Zero, 0, 0, 0, 0, Constants.SWP_NOMOVE | Constants.SWP_NOSIZE | Constants.SWP_NOZORDER | Constants.SWP_NOACTIVATE | Constants.SWP_SHOWWINDOW);
        _recs.Remove(h);
      } else {
        Native.SetExStyle(h, r.Ex);
        if (Native.IsWindowVisible(h)) {
          // taskbar refresh by toggling without activating; restore the prior minimized state
          bool wasMin = Native.IsIconic(h);
          Native.ShowWindow(h, Constants.SW_HIDE);
          Thread.Sleep(60);
          Native.ShowWindow(h, wasMin ? Constants.SW_SHOWMINNOACTIVE : Constants.SW_SHOWNOACTIVATE);
        }
        Native.SetWindowPos(h, IntPtr.Zero, 0, 0, 0, 0, Constants.SWP_NOMOVE | Constants.SWP_NOSIZE | Constants.SWP_NOZORDER | Constants.SWP_NOACTIVATE | Constants.SWP_FRAMECHANGED);
        _recs.Remove(h);
      }
    }
    public static void RestoreAll() {
      // The keys are copied first because Restore removes entries while the loop runs.
      List<IntPtr> keys = new List<IntPtr>(_recs.Keys);
      for (int i = 0; i < keys.Count; i++) Restore(keys[i]);
      SaveState();        // hidden.json 동기화 — 해제 후에도 남지 않게 일괄 저장
    }

    // 감춘 창의 제목이 다른 문서로 바뀌었으면 그 창을 복원
    public static int RevealSwitchedDocs() {
      // Works on a snapshot because Restore removes records. Only live full-hide windows that are
      // still invisible and have old and new titles are checked. When DocSupport.DocNameFromTitle
      // yields two non-empty names that differ, ignoring case, the window is restored. It does not
      // call SaveState.
      List<Rec> list = new List<Rec>(_recs.Values);
      int n = 0;
      for (int i = 0; i < list.Count; i++) {
        Rec r = list[i];
        if (!r.Full) continue;
        if (!Native.IsWindow(r.H)) continue;
        if (Native.IsWindowVisible(r.H)) continue;
        if (string.IsNullOrEmpty(r.Title)) continue;
        string cur = Native.TitleOf(r.H);
        if (string.IsNullOrEmpty(cur)) continue;
        string oldDoc = DocSupport.DocNameFromTitle(r.Title);
        string newDoc = DocSupport.DocNameFromTitle(cur);
        if (oldDoc.Length == 0 || newDoc.Length == 0) continue;
        if (string.Equals(oldDoc, newDoc, StringComparison.OrdinalIgnoreCase)) continue;
        Diag.Write("reveal: doc switched " + oldDoc + " -> " + newDoc);
        Restore(r.H);
        n++;
      }
      return n;
    }

    // PID 기반 감추기 — 프로세스의 모든 창을 핸들 목록으로 감춘다
    public static int HidePid(int pid, string mode, out int found) {
      // Passes every window of the PID to HideHandles, which saves the table. New records made
      // this way get the process's own name as Proc.
      found = 0;
      var wins = Windows.AllOfPid(pid);
      if (wins.Count == 0) return 0;
      var hs = new List<IntPtr>();
      for (int i = 0; i < wins.Count; i++) hs.Add(wins[i].Hwnd);
      return HideHandles(hs, mode, out found);
    }
    public static int UnhidePid(int pid) {
      // Passes every window of the PID to RestoreHandles and returns its count.
      var wins = Windows.AllOfPid(pid);
      if (wins.Count == 0) return 0;
      var hs = new List<IntPtr>();
      for (int i = 0; i < wins.Count; i++) hs.Add(wins[i].Hwnd);
      return RestoreHandles(hs);
    }
    public static List<string> HiddenProcs() {
      // Lists distinct record names using case-sensitive List.Contains, so "Notepad" and "notepad"
      // both appear. There is no Reap here, so names of closed windows can still be listed.
      var list = new List<string>();
      foreach (var r in _recs.Values) {
        if (string.IsNullOrEmpty(r.Proc)) continue;
        if (!list.Contains(r.Proc)) list.Add(r.Proc);
      }
      return list;
    }

    // 기록된 창 중 이 프로세스의 창이 있는지
    private static bool RecHasProc(string proc) {
      // True when any record's Proc equals proc, ignoring case; records with a null Proc never
      // match.
      foreach (var r in _recs.Values) if (r.Proc != null && string.Equals(r.Proc, proc, StringComparison.OrdinalIgnoreCase)) return true;
      return false;
    }
  }
}
