/*
 * Runs a single-instance Windows Forms launcher whose window paints a splash screen, runs an
 * Updater check on a worker thread, and starts the game through a GameSession. Worker code reports
 * back through Progress, which hops to the UI thread and repaints the caption and bar. A busy flag
 * set by State blocks overlapping checks or launches, and while it is set a user close minimizes
 * the window instead. Release is a signed JSON update record. Read verifies its RSA signature over
 * the canonical text from SignedBytes, and the static helpers hash files, build a sorted tree
 * digest, keep relative paths inside a folder and write files by replacement.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GarreLin {
 internal sealed class Window : Form {
  [DllImport("user32.dll")] static extern bool SetProcessDPIAware();
  [STAThread]
  public static void Main(string[] args) {
   // Called before any window exists so Windows does not bitmap-scale the fixed pixel layout
   // below, which also turns off form autoscaling.
   SetProcessDPIAware();
   Application.EnableVisualStyles();
   bool created;
   // The mutex name is in the Local namespace, so there is one launcher per user session. The
   // using block holds the mutex until Application.Run returns.
   using (new Mutex(true, @"Local\Cydanor.Highwater.Launcher.v1", out created)) {
    if (!created) {
     MessageBox.Show("The launcher is already open.", "Cydanor");
     return;
    }
    try {
     // Replaces the process-wide protocol set for all later HTTPS requests with TLS 1.2 alone.
     ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
     string bundle = AppDomain.CurrentDomain.BaseDirectory;
     string home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Cydanor", "Highwater");
     using (Window window = new Window(home, bundle)) Application.Run(window);
    } catch (Exception exception) {
     // Reached for exceptions that escape form construction or the message loop, such as a missing
     // embedded resource.
     MessageBox.Show(exception.Message, "Cydanor", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }
   }
  }

  static readonly Color Ink = Color.FromArgb(11, 22, 28);
  static readonly Color Gold = Color.FromArgb(232, 198, 132);
  static readonly Color White = Color.FromArgb(245, 239, 222);
  static readonly Color Aqua = Color.FromArgb(134, 219, 206);
  readonly Updater updater;
  readonly Button play;
  readonly Button check;
  readonly Button logs;
  readonly Bitmap backdrop;
  bool ready;
  string address;
  bool busy;
  int percent;
  string caption = "Checking for updates";
  string detail = "HIGHWATER   /   WINDOWS";

  public Window(string home, string bundle) {
   updater = new Updater(home, bundle, Progress);
   Text = "Cydanor   /   Highwater";
   StartPosition = FormStartPosition.CenterScreen;
   FormBorderStyle = FormBorderStyle.FixedSingle;
   MaximizeBox = false;
   AutoScaleMode = AutoScaleMode.None;
   ClientSize = new Size(868, 560);
   BackColor = Ink;
   DoubleBuffered = true;
   Assembly assembly = typeof(Window).Assembly;
   // The image is copied because a GDI+ Bitmap built from a stream needs that stream for its whole
   // life. The copy lets the resource stream close here.
   using (Stream image = assembly.GetManifestResourceStream("harbor.png")) using (Bitmap source = new Bitmap(image)) backdrop = new Bitmap(source);
   // The update record address comes from an embedded resource, trimmed of surrounding whitespace,
   // and is reused on every check.
   using (StreamReader reader = new StreamReader(assembly.GetManifestResourceStream("updates.txt"))) address = reader.ReadToEnd().Trim();
   play = ActionButton("Play", 36, 451, 248, 57, true);
   check = ActionButton("Check again", 662, 455, 170, 49, false);
   logs = ActionButton("Open logs", 655, 516, 180, 31, false);
   logs.FlatAppearance.BorderSize = 0;
   logs.Font = new Font("Segoe UI", 9F);
   logs.BackColor = Ink;
   logs.ForeColor = Aqua;
   play.Click += delegate { RunGame(); };
   check.Click += delegate { Check(); };
   logs.Click += delegate { Process.Start("explorer.exe", "\"" + updater.Home + "\""); };
   // While a check or game session runs, a user close is cancelled and the window is minimized
   // instead. Closes for other reasons, such as Windows shutdown, go ahead.
   FormClosing += delegate(object sender, FormClosingEventArgs e) {
    if (busy && e.CloseReason == CloseReason.UserClosing) {
     if (WindowState != FormWindowState.Minimized) WindowState = FormWindowState.Minimized;
     e.Cancel = true;
    }
   };
   // The first check starts once the window is visible, so its progress is painted.
   Shown += delegate { Check(); };
  }

  /// <summary>
  /// Creates a flat button, adds it to the form and returns it. The primary style uses gold with a
  /// larger font.
  /// </summary>
  Button ActionButton(string text, int x, int y, int w, int h, bool primary) {
   Button button = new Button { Text = text, FlatStyle = FlatStyle.Flat, Location = new Point(x, y), Size = new Size(w, h), BackColor = primary ? Gold : Color.FromArgb(20, 40, 47), ForeColor = primary ? Ink : White, Font = new Font("Segoe UI", primary ? 13F : 11F, FontStyle.Bold), Cursor = Cursors.Hand };
   button.FlatAppearance.BorderColor = primary ? White : Color.FromArgb(91, 128, 130);
   button.FlatAppearance.MouseOverBackColor = primary ? Color.FromArgb(251, 218, 156) : Color.FromArgb(39, 70, 75);
   Controls.Add(button);
   return button;
  }

  protected override void OnPaint(PaintEventArgs e) {
   Graphics g = e.Graphics;
   g.SmoothingMode = SmoothingMode.AntiAlias;
   g.InterpolationMode = InterpolationMode.HighQualityBicubic;
   // Copies source rows 180 to 767 at full image width into the top 868 by 408 pixels of the
   // window.
   g.DrawImage(backdrop, new Rectangle(0, 0, 868, 408), new Rectangle(0, 180, backdrop.Width, 588), GraphicsUnit.Pixel);
   using (LinearGradientBrush fade = new LinearGradientBrush(new Rectangle(0, 0, 868, 409), Color.Transparent, Ink, 90)) {
    ColorBlend blend = new ColorBlend();
    // At angle 90 the blend runs top to bottom. It darkens the top, is lightest at 17 percent, and
    // is solid Ink from 95 percent, so the picture fades into the plain area below.
    blend.Positions = new float[] { 0, .17F, .49F, .95F, 1 };
    blend.Colors = new Color[] { Color.FromArgb(98, Ink), Color.FromArgb(14, Ink), Color.FromArgb(115, Ink), Ink, Ink };
    fade.InterpolationColors = blend;
    g.FillRectangle(fade, 0, 0, 868, 409);
   }
   using (SolidBrush white = new SolidBrush(White), gold = new SolidBrush(Gold), aqua = new SolidBrush(Aqua)) using (Pen hairline = new Pen(Color.FromArgb(147, 114, 71)))
   using (Font title = new Font("Georgia", 41F), brand = new Font("Segoe UI", 10F, FontStyle.Bold), headline = new Font("Segoe UI", 12F), small = new Font("Segoe UI", 9F))
   using (SolidBrush shadow = new SolidBrush(Color.FromArgb(185, 0, 10, 14)))
   using (StringFormat center = new StringFormat {
    Alignment = StringAlignment.Center
   })
   using (StringFormat right = new StringFormat {
    Alignment = StringAlignment.Far,
    Trimming = StringTrimming.EllipsisCharacter
   }) {
    // The shadow is drawn first, 2 pixels right and 3 down, so the white title sits on top.
    g.DrawString("S T O R M T I D E", title, shadow, 436F, 191F, center);
    g.DrawString("S T O R M T I D E", title, white, 434F, 188F, center);
    g.DrawLine(hairline, 262, 282, 341, 282); g.DrawLine(hairline, 527, 282, 606, 282);
    g.DrawString("H I G H W A T E R", brand, gold, 434F, 272F, center);
    g.DrawString(caption, headline, white, new RectangleF(34F, 346F, 730F, 46F));
    // Right-aligned in a box that ends at x 832, the same right edge as the bar.
    g.DrawString(percent + "%", brand, aqua, new RectangleF(760F, 349F, 72F, 30F), right);
    using (SolidBrush track = new SolidBrush(Color.FromArgb(36, 59, 64))) g.FillRectangle(track, 36, 397, 796, 5);
    // Fill width scales with percent. For example, 50 gives 398 of the 796 pixels.
    g.FillRectangle(aqua, 36F, 397F, 796F * percent / 100F, 5F);
    g.DrawString(detail, small, gold, new RectangleF(34F, 411F, 800F, 31F));
    g.DrawString("Online only    /    Characters and progress are stored on the game server.", small, aqua, 34F, 523F);
   }
  }

  protected override void Dispose(bool disposing) {
   // Only the backdrop is released here. The buttons belong to Controls and are disposed by the
   // base class.
   if (disposing && backdrop != null) backdrop.Dispose();
   base.Dispose(disposing);
  }

  void Progress(string message, int value) {
   // Worker threads call this through the Updater callback and session.Run. BeginInvoke posts the
   // same call to the UI thread without waiting for it.
   if (InvokeRequired) { BeginInvoke(new Action<string, int>(Progress), message, value); return; }
   caption = message;
   percent = value;
   Invalidate();
  }

  void State(bool running) {
   busy = running;
   // Play is enabled only when idle, the last check succeeded and the Updater reports a game.
   play.Enabled = !busy && ready && updater.Game != null;
   logs.Enabled = check.Enabled = !busy;
   Invalidate();
  }

  /// <summary>
  /// Being async void, it catches its own failures. The busy test stops a click from overlapping
  /// the check started by Shown.
  /// </summary>
  async void Check() {
   if (busy) return;
   State(true);
   // Clearing ready first means a failed check leaves Play disabled, even when an older install
   // exists.
   ready = false;
   detail = "ONLINE UPDATE CHECK";
   try {
    await Task.Run(() => updater.Run(address));
    ready = true;
    Progress(updater.Notice, 100);
   } catch (Exception exception) {
    updater.Record("Update: " + exception.Message);
    // The message depends on whether any install is known to the Updater.
    Progress(updater.Installed == null ? "Update unavailable. Check your connection and try again." : "Update failed. Your previous install is intact. Please retry.", 0);
   }
   // Recomputed after both success and failure, so the detail line matches the current install.
   detail = updater.Installed == null ? "NO GAME INSTALLED" : "INSTALLED    /    " + updater.Installed.Label;
   State(false);
  }

  async void RunGame() {
   // Same conditions as the Play button's enabled state, so the method is safe to call even if the
   // button state is stale.
   if (busy || !ready || updater.Game == null) return;
   State(true);
   GameSession session = new GameSession(updater.Game, updater.Home);
   try {
    // The window stays minimized while the session runs and is restored in finally.
    WindowState = FormWindowState.Minimized;
    await Task.Run(() => session.Run(Progress));
    Progress(updater.Notice ?? "Ready", 100);
   } catch (Exception exception) {
    updater.Record("Play: " + exception.Message);
    // IOException messages are shown as they are. Other failures get a generic text.
    Progress(exception is IOException ? exception.Message : "Could not start Cydanor. Check the launcher log.", 100);
   } finally {
    WindowState = FormWindowState.Normal;
    State(false);
    Activate();
   }
  }
 }

 /// <summary>
 /// The lower-case member names are the JSON keys of the update record.
 /// </summary>
 [DataContract]
 internal sealed class Release {
  [DataMember] public long build { get; set; }
  [DataMember] public string name { get; set; }
  [DataMember] public long bytes { get; set; }
  [DataMember] public string archiveHash { get; set; }
  [DataMember] public string gameHash { get; set; }
  [DataMember] public string signature { get; set; }
  /// <summary>
  /// For example, build 1042 gives Cydanor-1042-Win64.zip.
  /// </summary>
  public string Package { get { return "Cydanor-" + build + "-Win64.zip"; } }
  public string Label { get { return name + "   /   " + build; } }

  public byte[] SignedBytes() {
   // Build must be positive. The name must be 1 to 42 letters, digits, spaces, dots, underscores
   // or hyphens. Bytes must be 1 to 4294967296, and both hashes must be 64 uppercase hex digits.
   // Any failure throws before anything is verified.
   if (build < 1 || !Regex.IsMatch(name ?? "", @"\A[A-Za-z0-9 ._-]{1,42}\z") || bytes < 1 || bytes > 4294967296L || !IsDigest(archiveHash) || !IsDigest(gameHash)) throw new InvalidDataException("Invalid update record.");
   // Invariant culture keeps numbers free of grouping marks. The signed text is a fixed header
   // plus five newline-terminated fields, so the signature field itself is not covered.
   return Encoding.ASCII.GetBytes(string.Format(CultureInfo.InvariantCulture, "Cydanor/Highwater/Online/Win64/2\n{0}\n{1}\n{2}\n{3}\n{4}\n", build, name, bytes, archiveHash, gameHash));
  }

  public static string Key() {
   using (Stream stream = typeof(Release).Assembly.GetManifestResourceStream("verification.xml")) using (StreamReader reader = new StreamReader(stream)) return reader.ReadToEnd();
  }

  public static Release Read(byte[] data) {
   // The size cap is checked before any parsing.
   if (data.Length > 8192) throw new InvalidDataException("Update record too large.");
   using (MemoryStream stream = new MemoryStream(data))
   using (RSACryptoServiceProvider verifier = new RSACryptoServiceProvider(new CspParameters(24))) {
    // Keeps the imported key from being saved in a key container.
    verifier.PersistKeyInCsp = false;
    verifier.FromXmlString(Key());
    Release release = (Release)new DataContractJsonSerializer(typeof(Release)).ReadObject(stream);
    // VerifyData hashes the canonical bytes with SHA-256 and checks them against the embedded
    // public key. A null signature throws from FromBase64String instead of raising this message.
    if (release == null || !verifier.VerifyData(release.SignedBytes(), "SHA256", Convert.FromBase64String(release.signature))) throw new InvalidDataException("Update signature did not match.");
    return release;
   }
  }

  /// <summary>
  /// Serializes every data member, signature included.
  /// </summary>
  public byte[] Encode() { using (MemoryStream stream = new MemoryStream()) { new DataContractJsonSerializer(typeof(Release)).WriteObject(stream, this); return stream.ToArray(); } }
  /// <summary>
  /// Only uppercase matches, which is the form that Digest produces.
  /// </summary>
  static bool IsDigest(string value) { return Regex.IsMatch(value ?? "", @"\A[A-F0-9]{64}\z"); }
  /// <summary>
  /// Hashes from the stream's current position to its end and returns 64 uppercase hex characters
  /// with the dashes removed.
  /// </summary>
  public static string Digest(Stream input) { using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(input)).Replace("-", ""); }
  public static string FileDigest(string file) { using (FileStream input = File.OpenRead(file)) return Digest(input); }

  public static string SafePath(string folder, string relative) {
   // Paths may use only forward slashes. Each segment must be non-empty, must not be . or .., must
   // not end in a space or dot, and must contain no invalid file-name characters. Colons are
   // rejected outright.
   if (string.IsNullOrEmpty(relative) || relative.Contains("\\") || relative.Contains(":") || relative.Split('/').Any(p => p.Length == 0 || p == "." || p == ".." || p.EndsWith(" ") || p.EndsWith(".") || p.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)) throw new InvalidDataException("Invalid update path.");
   string path = Path.GetFullPath(Path.Combine(folder, relative));
   // Adding the separator means a sibling folder such as Game2 cannot pass as a prefix of Game. It
   // also rejects the folder itself.
   if (!path.StartsWith(Path.GetFullPath(folder) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("File outside game directory.");
   return path;
  }

  public static IEnumerable<string> Files(string folder) {
   // Runs lazily, so a link found deep in the tree throws partway through enumeration.
   if ((File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Game files cannot be links.");
   foreach (string file in Directory.GetFiles(folder)) { if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Game files cannot be links."); yield return file; }
   foreach (string directory in Directory.GetDirectories(folder)) foreach (string file in Files(directory)) yield return file;
  }

  public static string TreeHash(string path, IEnumerable<string> files) {
   StringBuilder manifest = new StringBuilder();
   // Ordinal sorting gives the same order on every culture, so the same tree always yields the
   // same digest.
   foreach (string file in files.OrderBy(f => f, StringComparer.Ordinal)) {
    // Assumes each file is under path plus one separator. The relative name is rewritten with
    // forward slashes so it fits the SafePath rules.
    string relative = file.Substring(path.Length + 1).Replace('\\', '/');
    // The result is discarded. The call only throws if an installed name breaks the SafePath
    // rules.
    SafePath(path, relative);
    // Each manifest line is the hash, a space, the name and a newline. Any change to file content,
    // a rename, an added file or a removed file changes the final digest.
    manifest.Append(FileDigest(file)).Append(" ").Append(relative).Append("\n");
   }
   using (MemoryStream input = new MemoryStream(Encoding.UTF8.GetBytes(manifest.ToString()))) return Digest(input);
  }

  public static void AtomicWrite(string path, byte[] bytes) {
   // The temporary file sits beside the target, so the rename stays on one volume. The GUID keeps
   // its name unique.
   string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
   File.WriteAllBytes(temp, bytes);
   // If the process stops before this line, only the .tmp file exists and the target is unchanged.
   if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
  }
 }
}
