/*
 * Supplies the installer's shared look: a palette, a logo image loaded once, and factories for the
 * header panel and the highlighted button. Banner paints a gradient with an accent strip and lays
 * out either the logo or a text fallback beside a right-aligned caption, drawing on Logo and the
 * palette.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

static class Brand {
    public static readonly Color Sky = Color.FromArgb(30, 167, 255);
    public static readonly Color SkyLight = Color.FromArgb(128, 216, 255);
    public static readonly Color Navy = Color.FromArgb(27, 42, 107);
    public static readonly Color Pink = Color.FromArgb(255, 62, 142);
    static Image logo;
    static bool loaded;

    public static Image Logo {
        get {
            // The flag is set before loading, so a missing resource is looked up only once and
            // later calls return null without retrying.
            if (!loaded) {
                loaded = true;
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ZensaRia.SetupLogo.png")) {
                    if (stream != null) {
                        using (Bitmap original = new Bitmap(stream)) {
                            // GDI+ needs a stream-backed Bitmap's stream to stay open for the
                            // bitmap's whole life; copying into a new Bitmap lets both the stream
                            // and the original be disposed here.
                            logo = new Bitmap(original);
                        }
                    }
                }
            }
            return logo;
        }
    }

    public static Panel Banner(int width, int height, string caption) {
        Panel banner = new Panel();
        banner.Bounds = new Rectangle(0, 0, width, height);
        banner.Paint += delegate(object sender, PaintEventArgs e) {
            using (LinearGradientBrush brush = new LinearGradientBrush(banner.ClientRectangle, Sky, SkyLight, LinearGradientMode.Horizontal)) {
                e.Graphics.FillRectangle(brush, banner.ClientRectangle);
            }
            using (SolidBrush pink = new SolidBrush(Pink)) {
                // A 4-pixel accent strip along the bottom edge, drawn after the gradient so it
                // stays on top.
                e.Graphics.FillRectangle(pink, 0, banner.Height - 4, banner.Width, 4);
            }
        };
        int left = 18;
        if (Logo != null) {
            int logoHeight = height - 18;
            // Width keeps the logo's aspect ratio, and multiplying before dividing avoids integer
            // truncation; e.g. height 86 gives 68, a 400×200 logo then gives 136 wide, and the
            // caption starts at 160.
            int logoWidth = logoHeight * Logo.Width / Logo.Height;
            banner.Controls.Add(new PictureBox {
                Image = Logo,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.Transparent,
                Bounds = new Rectangle(12, 6, logoWidth, logoHeight)
            });
            left = 24 + logoWidth;
        }
        else {
            banner.Controls.Add(new Label {
                Text = "Boom Xính Online",
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                Font = new Font("Segoe UI", 15, FontStyle.Bold),
                Bounds = new Rectangle(18, 10, 300, 30)
            });
        }
        banner.Controls.Add(new Label {
            Text = caption,
            ForeColor = Navy,
            BackColor = Color.Transparent,
            Font = new Font("Segoe UI", 9, FontStyle.Bold),
            Bounds = new Rectangle(left, 0, Math.Max(80, width - left - 12), height - 4),
            TextAlign = ContentAlignment.MiddleRight
        });
        return banner;
    }

    public static void Primary(Button button) {
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 0;
        button.BackColor = Pink;
        button.ForeColor = Color.White;
        button.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        button.Cursor = Cursors.Hand;
    }
}
