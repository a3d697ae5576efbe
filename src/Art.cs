/*
 * A static drawing kit for a GDI+ game view, with a shared palette, a font cache and fill helpers
 * that the rest is built from. Round fills the rounded outline built by Path. CargoShape and
 * Person stack these helpers into cargo pieces and player figures, drawing a translucent Ink
 * shadow first, then an Ink outline, then the coloured surfaces on top. HitButton only holds a
 * clickable rectangle, its label, its action and an enabled flag.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Collections.Generic;

namespace Ixvolin {
	public class HitButton { public RectangleF Rect; public string Label; public Action Click; public bool Enabled; }
	// Everything is stylized with soft shadows, thick outlines and rounded surfaces
	public static class Art {
		public static readonly Color Ink = Color.FromArgb(20,34,50); public static readonly Color Night = Color.FromArgb(14,25,39); public static readonly Color Paper = Color.FromArgb(250,245,225); public static readonly Color Yellow = Color.FromArgb(255,206,63); public static readonly Color Teal = Color.FromArgb(51,198,177);
		public static readonly Color[] Colors = {Color.FromArgb(255,187,53),Color.FromArgb(74,202,232),Color.FromArgb(247,114,145),Color.FromArgb(159,141,255),Color.FromArgb(255,104,79),Color.FromArgb(99,231,156)};
		static Dictionary<string,Font> fonts = new Dictionary<string,Font>();
		/// <summary>
		/// Fonts are cached by a size-and-bold key such as "16-True", created on first use and kept
		/// for every later call, so callers share them and must not dispose them.
		/// </summary>
		public static Font Font(float size,bool bold=false){string k=size+"-"+bold;Font f;if(!fonts.TryGetValue(k,out f)){f=new Font("Segoe UI",size,bold?FontStyle.Bold:FontStyle.Regular,GraphicsUnit.Pixel);fonts.Add(k,f);}return f;}
		public static void Text(Graphics g,string text,float x,float y,float size,Color color,bool bold=false){using(SolidBrush b=new SolidBrush(color))g.DrawString(text,Font(size,bold),b,x,y,StringFormat.GenericTypographic);}
		/// <summary>
		/// The text is centred on x by its measured width, and y stays the top edge of the text.
		/// </summary>
		public static void Center(Graphics g,string text,float x,float y,float size,Color color,bool bold=false){SizeF s=g.MeasureString(text,Font(size,bold));Text(g,text,x-s.Width/2,y,size,color,bold);}
		public static void Rect(Graphics g,Color color,float x,float y,float w,float h){using(SolidBrush b=new SolidBrush(color))g.FillRectangle(b,x,y,w,h);}
		public static void Ellipse(Graphics g,Color color,float x,float y,float w,float h){using(SolidBrush b=new SolidBrush(color))g.FillEllipse(b,x,y,w,h);}
		public static void Line(Graphics g,Color c,float width,float x,float y,float a,float b){using(Pen p=new Pen(c,width){StartCap=LineCap.Round,EndCap=LineCap.Round})g.DrawLine(p,x,y,a,b);}
		public static void Round(Graphics g,Color color,float x,float y,float w,float h,float r=14){using(GraphicsPath p=Path(x,y,w,h,r))using(SolidBrush b=new SolidBrush(color))g.FillPath(b,p);}
		/// <summary>
		/// The radius is clamped to half the shorter side so the four corner arcs never overlap:
		/// w=40, h=20, r=14 gives r=10, a pill shape.
		/// </summary>
		public static GraphicsPath Path(float x,float y,float w,float h,float r){GraphicsPath p=new GraphicsPath();r=Math.Min(r,Math.Min(w,h)/2);p.AddArc(x,y,r*2,r*2,180,90);p.AddArc(x+w-r*2,y,r*2,r*2,270,90);p.AddArc(x+w-r*2,y+h-r*2,r*2,r*2,0,90);p.AddArc(x,y+h-r*2,r*2,r*2,90,90);p.CloseFigure();return p;}
		/// <summary>
		/// Angle is in radians and is converted to degrees for RotateTransform. From here the
		/// origin is the cargo centre, and the shadow sits 5 px right and 10 px down from the
		/// outline.
		/// </summary>
		public static void CargoShape(Graphics g,Cargo c,int hands,bool labels,float time){GraphicsState s=g.Save();g.TranslateTransform(c.X,c.Y);g.RotateTransform(c.Angle*180/(float)Math.PI);float w=c.W,h=c.H;Round(g,Color.FromArgb(70,Ink),-w/2+5,-h/2+10,w,h,8);Round(g,Ink,-w/2-2,-h/2-8,w+4,h+4,8);
			// Kinds 0 to 5 have their own art, and any other value gets only the shadow and
			// outline. Kinds 4 and 5 use fixed coordinates whatever W and H are.
			switch(c.Kind){
				case 0: Round(g,Color.FromArgb(207,142,77),-w/2,-h/2-7,w,h,3);Rect(g,Color.FromArgb(248,217,153),-5,-h/2-7,10,h);Line(g,Color.FromArgb(153,96,50),2,-w/2,1,w/2,1);break;
				case 1: Round(g,Colors[2],-w/2,-h/2-7,w,h,10);Round(g,Color.FromArgb(213,80,118),-w/2,-h/2-10,w,15,7);Round(g,Color.FromArgb(255,161,179),-w/2+8,-4,w/2-11,h/2-5,5);Round(g,Color.FromArgb(255,161,179),3,-4,w/2-11,h/2-5,5);Round(g,Color.FromArgb(185,65,104),-w/2-2,-10,12,h-9,5);Round(g,Color.FromArgb(185,65,104),w/2-10,-10,12,h-9,5);break;
				// Ten strips run across the front panel, and i%3!=2 puts a short dark bar on
				// strips 0, 1, 3, 4, 6, 7 and 9.
				case 2: Round(g,Color.FromArgb(52,61,77),-w/2,-h/2-9,w,h,7);Round(g,Color.FromArgb(77,89,107),-w/2+7,-h/2-5,w-14,h-29,5);Rect(g,Paper,-w/2+7,h/2-28,w-14,20);for(int i=0;i<10;i++){float x=-w/2+7+i*(w-14)/10;Line(g,Ink,1,x,h/2-28,x,h/2-8);if(i%3!=2)Rect(g,Ink,x+4,h/2-28,5,12);}break;
				case 3: Round(g,Color.FromArgb(200,227,217),-w/2,-h/2-10,w,h,7);Line(g,Color.FromArgb(115,154,160),3,-w/2+3,-8,w/2-3,-8);Line(g,Ink,3,w/2-9,0,w/2-9,13);Ellipse(g,Ink,-14,-23,6,6);Ellipse(g,Ink,6,-23,6,6);if(c.Glue>0)Round(g,Color.FromArgb(190,Teal),-w/2-4,5,w+8,15,7);break;
				case 4: Ellipse(g,Color.FromArgb(99,163,221),-16,-20,32,40);Ellipse(g,Color.FromArgb(63,108,170),-10,-23,20,10);Line(g,Color.FromArgb(223,240,244),3,-9,-7,-7,7);break;
				case 5: Round(g,Color.FromArgb(127,151,155),-50,-30,100,77,8);Round(g,Color.FromArgb(193,214,199),-40,-38,80,73,8);Ellipse(g,Color.FromArgb(151,178,172),-25,-62,50,53);Ellipse(g,Color.FromArgb(214,232,211),-22,-66,44,48);Line(g,Ink,4,-12,-44,-5,-43);Line(g,Ink,4,6,-43,13,-44);Line(g,Ink,3,-8,-31,9,-31);break;
			}
			// The dashed frame appears once anyone holds the cargo: teal when hands reach Need,
			// yellow before that. The saved state is restored in every case, so the labels below
			// are drawn unrotated in world coordinates.
			if(hands>0)using(Pen p=new Pen(hands>=c.Need?Teal:Yellow,3){DashStyle=DashStyle.Dash})g.DrawRectangle(p,-w/2-6,-h/2-14,w+12,h+16);g.Restore(s);
			// The hands counter appears only for cargo that needs more than one holder, just under
			// its box.
			if(labels&&c.Need>1){Round(g,Ink,c.X-27,c.Y+c.H/2+8,54,25,8);Center(g,hands+" / "+c.Need,c.X,c.Y+c.H/2+9,16,hands>=c.Need?Teal:Yellow,true);}
			// The health bar is 50 px wide and fills Health/2 px, so 80 health gives 40 px of
			// teal; at 50 or less it uses Colors[4].
			if(labels&&c.Health<100){Rect(g,Ink,c.X-25,c.Y-c.H/2-28,50,5);Rect(g,c.Health>50?Teal:Colors[4],c.X-25,c.Y-c.H/2-28,c.Health/2,5);} 
		}
		public static void Person(Graphics g,Player p,bool local,float time,bool label){
			// The bob is a sine wave phased by the Color index so players drift out of step. Its
			// amplitude is speed times 0.017, capped at 3, so |VX|+|VY|=100 gives 1.7. Only the
			// first four palette entries are used for bodies.
			float bob=(float)Math.Sin(time*14+p.Color)*Math.Min(3,(Math.Abs(p.VX)+Math.Abs(p.VY))*.017f);Color body=Colors[p.Color%4];float x=p.X,y=p.Y;
			Ellipse(g,Color.FromArgb(65,Ink),x-22,y-7,44,18);if(local)using(Pen pen=new Pen(Color.FromArgb(210,body),3))g.DrawEllipse(pen,x-24,y-9,48,23);
			// The gray for disconnected players is set before the dash trail, so the trail is gray
			// too. The trail is three ellipses spaced 18 px back along Angle, with alpha 54, 38
			// and 22.
			if(!p.Connected)body=Color.Gray;if(p.Dash>0)for(int i=1;i<4;i++)Ellipse(g,Color.FromArgb(70-i*16,body),x-18-(float)Math.Cos(p.Angle)*i*18,y-30-(float)Math.Sin(p.Angle)*i*18,36,28);
			// The legs shift by +bob and -bob in opposite directions, which gives a stepping
			// motion.
			Round(g,Ink,x-14,y-13,11,16+bob,4);Round(g,Ink,x+3,y-13,11,16-bob,4);Round(g,Ink,x-21,y-44+bob,42,36,14);Round(g,body,x-18,y-43+bob,36,33,12);Line(g,Paper,4,x-13,y-25+bob,x+13,y-25+bob);Line(g,Paper,3,x-8,y-38+bob,x-8,y-16+bob);Line(g,Paper,3,x+8,y-38+bob,x+8,y-16+bob);
			Ellipse(g,Ink,x-17,y-69+bob,34,36);Ellipse(g,Color.FromArgb(252,206,157),x-14,y-65+bob,28,29);Round(g,body,x-19,y-72+bob,38,18,9);Rect(g,Color.FromArgb(230,Paper),x-20,y-57+bob,40,4);
			// The eyes shift up to 3 px across and 2 px down toward the facing angle.
			float ex=(float)Math.Cos(p.Angle)*3,ey=(float)Math.Sin(p.Angle)*2;Ellipse(g,Ink,x-8+ex,y-52+bob+ey,4,5);Ellipse(g,Ink,x+4+ex,y-52+bob+ey,4,5);Ellipse(g,Color.FromArgb(252,206,157),x-25,y-28+bob,12,13);Ellipse(g,Color.FromArgb(252,206,157),x+13,y-28+bob,12,13);
			// The name plate is the measured name width plus 7 px of padding on each side.
			if(label){SizeF s=g.MeasureString(p.Name,Font(17,true));Round(g,Color.FromArgb(222,Ink),x-s.Width/2-7,y-103,s.Width+14,25,8);Center(g,p.Name,x,y-101,17,body,true);}
		}
	}
}
