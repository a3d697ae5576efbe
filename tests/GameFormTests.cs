/*
 * Tests the game window by way of TestForm, a GameForm subclass that acts like a player. Its
 * helpers read the private hit list and invoke the private TickFrame through reflection. Hits
 * renders a preview first, so the button list matches the current screen. Press and Key both
 * depend on that. Test parallelization is off for the whole assembly, so the windows and the
 * broker sessions of different tests never run at the same time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
namespace Ixvolin.Tests {
// Drives GameForm as a player does: it draws the screen, then clicks the drawn buttons and presses keys.
public class TestForm:GameForm{
 static readonly BindingFlags Hidden=BindingFlags.NonPublic|BindingFlags.Instance;
 /// <summary>
 /// Rendering the preview rebuilds the private hits list, so the buttons returned are those of the
 /// screen as it stands now, not those of the last real paint.
 /// </summary>
 public List<HitButton> Hits(){using(RenderPreview(false)){}return (List<HitButton>)typeof(GameForm).GetField("hits",Hidden).GetValue(this);}
 /// <summary>
 /// Clicks the centre of the last enabled button with that label, mapped from the 1600×1040 design
 /// space into the letterboxed client area. For an 800×520 client, s is 0.5 with no offset, so a
 /// centre at 800 lands at 400. For a 2000×1040 client, s is 1 and the 200-pixel side margin shifts
 /// it to 1000. Throws if no enabled button has the label.
 /// </summary>
 public void Press(string label){var b=Hits().Last(h=>h.Label==label&&h.Enabled);float s=Math.Min(ClientSize.Width/1600f,ClientSize.Height/1040f);OnMouseDown(new MouseEventArgs(MouseButtons.Left,1,(int)((ClientSize.Width-1600f*s)/2+(b.Rect.X+b.Rect.Width/2)*s),(int)((ClientSize.Height-1040f*s)/2+(b.Rect.Y+b.Rect.Height/2)*s),0));}
 /// <summary>
 /// Calls Hits first so any key handling that reads the hit list sees the current screen. An empty
 /// Message is enough for ProcessCmdKey here.
 /// </summary>
 public bool Key(Keys k){Hits();var m=new Message();return ProcessCmdKey(ref m,k);}
 /// <summary>
 /// The 30 ms sleep lets wall-clock time pass between invoked frames. ScreensAndKeys expects
 /// World.Elapsed to grow across Frame calls.
 /// </summary>
 public void Frame(){Thread.Sleep(30);typeof(GameForm).GetMethod("TickFrame",Hidden).Invoke(this,null);}
}
public class GameFormTests{
 /// <summary>
 /// Each case pairs a render command with the colour expected at pixel (800,1000) of that screen.
 /// </summary>
 [Theory,InlineData("--render-menu",14,25,39),InlineData("--render-game",28,44,60)]
 public void RenderCommandWritesAPng(string command,int r,int g,int b){
  string file=Path.Combine(Path.GetTempPath(),Guid.NewGuid().ToString("N")+".png"),exe=typeof(GameForm).Assembly.Location;
  // Runs the built assembly under mono as a separate process. It must exit with code 0 within 60
  // seconds.
  using(var p=Process.Start(new ProcessStartInfo("mono","\""+exe+"\" "+command+" \""+file+"\""){UseShellExecute=false})){Assert.True(p.WaitForExit(60000));Assert.Equal(0,p.ExitCode);}
  using(var png=new Bitmap(file)){Assert.Equal(ImageFormat.Png,png.RawFormat);Assert.Equal(new Size(1600,1040),png.Size);Assert.Equal(Color.FromArgb(r,g,b),png.GetPixel(800,1000));}
  File.Delete(file);
 }
 [Fact]
 public void SinglePlayerButtonStartsASoloRound(){using(var f=new TestForm()){
  // The lobby button proves the main menu is showing before the solo start is pressed.
  Assert.Contains(f.Hits(),h=>h.Label=="Create Lobby  +");f.Press("Single Player");
  // During a solo round the only clickable button left is the menu one.
  Assert.True(f.Session.SinglePlayer);Assert.Equal("playing",f.Session.World.Phase);Assert.Equal(1,f.Session.World.Round);Assert.Equal("Menü / Esc",f.Hits().Single().Label);}}
 [Fact]
 public void HiddenNicknameBoxLetsGoOfTheKeys(){using(var f=new TestForm()){
  // The nickname box is the TextBox with MaxLength 16. The form must be shown for Focus to take
  // effect.
  f.Show();var name=f.Controls.OfType<TextBox>().Single(b=>b.MaxLength==16);name.Focus();Assert.True(name.Focused);
  f.Press("Single Player");Assert.False(name.Focused);}}
 [Fact]
 public void ScreensAndKeys(){using(var f=new TestForm()){
  f.Press("Irányítás  ?");Assert.Equal("Értem. Halkan pakolunk!",f.Hits().Single().Label);f.Press("Értem. Halkan pakolunk!");
  // Reaches the solo start by keyboard alone, with no Press.
  f.Key(Keys.Tab);f.Key(Keys.Return);Assert.True(f.Session.SinglePlayer);
  f.Frame();f.Frame();double run=f.Session.World.Elapsed;Assert.True(run>0);
  // Escape pauses the round, so two more frames leave Elapsed exactly unchanged.
  f.Key(Keys.Escape);f.Frame();f.Frame();Assert.Equal(run,f.Session.World.Elapsed);
  f.Press("Folytatás");f.Frame();Assert.True(f.Session.World.Elapsed>run);
  f.Key(Keys.F11);Assert.Equal(FormBorderStyle.None,f.FormBorderStyle);f.Key(Keys.F11);Assert.Equal(FormBorderStyle.Sizable,f.FormBorderStyle);
  // Leaving to the main menu clears Session, and the exit button disposes the form.
  f.Key(Keys.Escape);f.Press("Főmenü");Assert.Null(f.Session);f.Press("Kilépés");Assert.True(f.IsDisposed);}}
}
}
