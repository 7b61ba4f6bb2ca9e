/*
 * Shows the remote unit's connection state as a row of tinted icons and short texts. Status frames
 * come through a static event into SetStatus, which stores the latest frame and repaints through
 * Invoke. A one-second timer asks for a new frame once a full tick has passed without one, and it
 * drives the blink of warning icons through the parity of a counter. Painting reads only the
 * stored status. Each flashing branch sets a flag so that the timer keeps repainting.
 */
using System;
using System.Windows.Forms;
using BrineVex.RemoteControl;
using System.Drawing;
using BrineVex.Stream;
using System.Drawing.Imaging;
using BrineVex.Properties;
using CStatus = BrineVex.RemoteControl.GALMERIX_RemoteControl.CStatus;

namespace BrineVex
{
	public partial class UI_RemoteControlStatuses : Control
	{
		public UI_RemoteControlStatuses()
		{
			InitializeComponent();
			this.SetStyle(ControlStyles.Selectable, false);
			// Subscribing to a static event keeps this control reachable until the handle is
			// destroyed, where it unsubscribes; a handle made again subscribes again.
			GALMERIX_RemoteControl.EventStatusFrameArrived += this.SetStatus;
			// The first request passes true, the same value the timer passes for as long as no
			// frame has ever arrived.
			GALMERIX_RemoteControl.RequestStatusFrame(true);
			this.BackColor = Color.Black;
		}

		public void ApplyLocalization()
		{ Invalidate(); }

		protected override void OnHandleDestroyed(EventArgs e)
		{
			GALMERIX_RemoteControl.EventStatusFrameArrived -= this.SetStatus;
			base.OnHandleDestroyed(e);
		}

		protected override void OnHandleCreated(EventArgs e)
		{
			// Removing before adding leaves a single subscription, even when this handle is
			// created while the constructor's subscription is still active.
			GALMERIX_RemoteControl.EventStatusFrameArrived -= this.SetStatus;
			GALMERIX_RemoteControl.EventStatusFrameArrived += this.SetStatus;
			base.OnHandleCreated(e);
		}

		public void SetStatus(GALMERIX_RemoteControl.CStatus status)
		{
			try
			{
				// Each arriving frame clears the penalty flag, so the timer sends no request
				// during the next tick.
				_status = status;
				_is_penaly = false;
				_is_ever_updated = true;
				BrineVex.RemoteControl.GALMERIX_RemoteControl.RequestStatusFrame(false);
			}
			catch (ArgumentException)
			{
				// When the follow-up request throws ArgumentException, the status is cleared and
				// the next paint draws nothing.
				_status = null;
			}
			// Invoke marshals the repaint to the UI thread and blocks until it finishes. A frame
			// that comes before the handle is kept and painted when the control first shows.
			if (this.IsHandleCreated)
				this.Invoke(new Action(() =>
				{	this.Refresh();
				}));
		}

		private void _timer_updater_Tick(object sender, EventArgs e)
		{
			// The counter's parity selects the blink level: odd counts draw at full intensity,
			// even counts at 0.3.
			_updater_counter += 1;
			// Two ticks in a row without a frame are needed before a request goes out, and it goes
			// out only while the stream is connected. A request therefore follows one to two
			// seconds of silence.
			if (_is_penaly == false)
				_is_penaly = true;
			else if (GALMERIX_Stream.IsConnected)
				BrineVex.RemoteControl.GALMERIX_RemoteControl.RequestStatusFrame(_is_ever_updated == false);
			if (_is_flashing)
				this.Refresh();
		}

		void UI_RemoteControlStatuses_Paint_DrawIcon(Graphics graphics, Image img, int x, int y, float r_scale, float g_scale, float b_scale)
		{
			using (System.Drawing.Imaging.ImageAttributes attrs = new System.Drawing.Imaging.ImageAttributes())
			{
				// Scales the red, green and blue channels and keeps alpha unchanged. With r=1, g=1
				// and b=0, a white icon is drawn yellow, and with all three at 1 it keeps its
				// colours.
				attrs.SetColorMatrix(new ColorMatrix(new float[][]{
					new float[] { r_scale, 0, 0, 0, 0 },
					new float[] { 0, g_scale, 0, 0, 0 },
					new float[] { 0, 0, b_scale, 0, 0 },
					new float[] { 0, 0, 0, 1, 0 },
					new float[] { 0, 0, 0, 0, 0 } }), ColorMatrixFlag.Default, ColorAdjustType.Bitmap);
				graphics.DrawImage(img, new Rectangle(x, y, 24, 24), 0, 0, _img_internet_icon.Width, _img_internet_icon.Height, GraphicsUnit.Pixel, attrs);
			}
		}

		private void UI_RemoteControlStatuses_Paint(object sender, PaintEventArgs e)
		{
			// Reads the field once, so a frame stored by SetStatus during the paint cannot change
			// the status partway through.
			CStatus status = _status;
			_is_flashing = false;
			if (status != null)
			{
				Graphics graphics = e.Graphics;
				Font font = this.Font;
				int font_height = (int)this.Font.GetHeight(graphics);
				int control_height = this.ClientSize.Height;
				// Centres the 24-pixel icon row vertically: a height of 41 gives (41 - 24) >> 1 =
				// 8. The same value is reused as the left margin.
				int base_y = control_height > 24 ? (control_height - 24)>>1 : 0;
				int payload_x = base_y;
				int icons_y = base_y;
				int icons_bottom = icons_y + 24;
				int payload_text_y = control_height > font_height ? (control_height - font_height)>>1 : 0;
				// Places text so that its bottom lines up with the bottom of the icons.
				int slots_text_y = icons_y + 24 - font_height;

				float r_scale = 0f;
				float g_scale = 0f;
				// Red means not available, yellow means searching, green means available. Any
				// other value leaves the icon black.
				if (status.InternetAvailability == CStatus.EInternetAvailability.NotAvailable)
					r_scale = 1.0f;
				else if (status.InternetAvailability == CStatus.EInternetAvailability.Searching)
				{ r_scale = 1.0f; g_scale = 1.0f; }
				else if (status.InternetAvailability == CStatus.EInternetAvailability.Available)
					g_scale = 1.0f;
				UI_RemoteControlStatuses_Paint_DrawIcon(graphics, _img_internet_icon, payload_x, icons_y, r_scale, g_scale, 0.0f);
				payload_x += 36;

				CStatus.CInternetProviderInfoModem infoModem = status.CurrentInternetProviderInfo as CStatus.CInternetProviderInfoModem;
				CStatus.CInternetProviderInfoWiFi infoWiFi = status.CurrentInternetProviderInfo as CStatus.CInternetProviderInfoWiFi;
				CStatus.CInternetProviderInfoPC infoPC = status.CurrentInternetProviderInfo as CStatus.CInternetProviderInfoPC;
				CStatus.CInternetProviderInfoEthernet infoEthernet = status.CurrentInternetProviderInfo as CStatus.CInternetProviderInfoEthernet;
				if (infoModem != null)
				{
					// Any state other than FullReady shows only the state name followed by " ...",
					// and nothing more is drawn.
					if (infoModem.ModemState != CStatus.CInternetProviderInfoModem.EModemState.FullReady)
					{	// modem soft problems
						graphics.DrawString(infoModem.ModemState + " ...", font, Brushes.White, payload_x, payload_text_y);
						return;
					}
					if (infoModem.SimCardState != CStatus.CInternetProviderInfoModem.ESimCardState.Found)
					{	// SIM card not found
						this._is_flashing = true;
						// A missing SIM blinks a red card. PIN and PUK states add a text; other
						// states end with no text.
						UI_RemoteControlStatuses_Paint_DrawIcon(graphics, _img_modem_simcard_icon, payload_x, icons_y, (_updater_counter & 1) != 0 ? 1.0f : 0.3f, 0, 0);
						payload_x += 27;
						string pin_puk_text = null;
						if (infoModem.SimCardState == CStatus.CInternetProviderInfoModem.ESimCardState.PinRequired)
							pin_puk_text = GALMERIX_Localization.GetCurrentLocalization("PIN required");
						else if (infoModem.SimCardState == CStatus.CInternetProviderInfoModem.ESimCardState.PukRequired)
							pin_puk_text = GALMERIX_Localization.GetCurrentLocalization("PUK required");
						if (pin_puk_text != null)
						{
							graphics.DrawString(pin_puk_text, font, Brushes.White, payload_x, payload_text_y);
							return;
						}
					}
					else
					{	// modem RSSI
						int qsq = infoModem.QSQ;
						// Only the top is clamped. A negative value lights no bars.
						if (qsq > 7) qsq = 7;

						// The colour runs from red to green: qsq 2 gives r=1 and g=0.5, qsq 5
						// gives r=0.5 and g=1, and qsq 7 gives pure green.
						r_scale = qsq < 4 ? 1 : (7 - qsq) / 4.0f;
						g_scale = qsq > 3 ? 1 : qsq / 4.0f;
						int iR = (int)(255 * r_scale);
						int iG = (int)(255 * g_scale);

						// Roaming is marked by a slate-blue square behind the antenna.
						if ((infoModem.Flags & CStatus.CInternetProviderInfoModem.EFlags.IsRoaming) == CStatus.CInternetProviderInfoModem.EFlags.IsRoaming)
							graphics.FillRectangle(Brushes.SlateBlue, new Rectangle(payload_x, icons_y, 24, 24));
						if (qsq == 0)
							this._is_flashing = true;
						UI_RemoteControlStatuses_Paint_DrawIcon(graphics, _img_modem_antena_icon, payload_x, icons_y, qsq == 0 ? (_updater_counter & 1) != 0 ? 1.0f : 0.3f : r_scale, g_scale, 0);
						payload_x += 14;

						// The slot index is shown counting from one.
						graphics.DrawString((infoModem.CurrentSIMSlot + 1).ToString(), font, Brushes.White, payload_x, slots_text_y);
						payload_x += 12;

						using (Pen enabled = new Pen(Color.FromArgb(iR, iG, 0), 3))
						using (Pen disabled = new Pen(Color.FromArgb(32, 32, 32), 3))
						{
							// Draws eight bars 4 pixels apart, bar i being 3*i pixels high. Bar i
							// is lit when qsq >= i - 1, so qsq 0 lights one bar and qsq 7 lights
							// all eight.
							for (int i = 1; i <= 8; ++i)
							{
								graphics.DrawLine(qsq >= i - 1 ? enabled : disabled, payload_x, icons_bottom, payload_x, icons_bottom - i*3);
								payload_x += 4;
							}
						}
						payload_x += 2;
						// modem network state
						if (infoModem.NetworkRegState != CStatus.CInternetProviderInfoModem.ENetworkRegState.Searching)
						{
							if (infoModem.NetworkRegState == CStatus.CInternetProviderInfoModem.ENetworkRegState.Failed)
								this._is_flashing = true;
							// A failed registration blinks red, a registered modem shows green,
							// and any other state draws the icon black.
							UI_RemoteControlStatuses_Paint_DrawIcon(graphics, _img_modem_network_icon, payload_x, icons_y, infoModem.NetworkRegState == CStatus.CInternetProviderInfoModem.ENetworkRegState.Failed ? (_updater_counter & 1) != 0 ? 1.0f : 0.3f : 0, infoModem.NetworkRegState == CStatus.CInternetProviderInfoModem.ENetworkRegState.Registered ? 1.0f : 0, 0);
							payload_x += 27;
							return;
						}
					}
				}
				else if (infoWiFi != null)
				{
					// Wi-Fi and PC providers show their icon in its own colours, with no further
					// detail.
					UI_RemoteControlStatuses_Paint_DrawIcon(graphics, _img_wifi_icon, payload_x, icons_y, 1.0f, 1.0f, 1.0f);
					payload_x += 27;
					return;
				}
				else if (infoPC != null)
				{
					UI_RemoteControlStatuses_Paint_DrawIcon(graphics, _img_pc_icon, payload_x, icons_y, 1.0f, 1.0f, 1.0f);
					payload_x += 27;
					return;
				}
				else if (infoEthernet != null)
				{
					// An unplugged cable blinks a red icon. Once the cable is connected, the icon
					// is followed by the IP address, or by a red text when there is none.
					if (infoEthernet.IsEthernetCableConnected == false)
					{
						this._is_flashing = true;
						UI_RemoteControlStatuses_Paint_DrawIcon(graphics, _img_ethernet_icon, payload_x, icons_y, (_updater_counter & 1) != 0 ? 1.0f : 0.3f, 0, 0);
						payload_x += 27;
						return;
					}
					else
					{
						UI_RemoteControlStatuses_Paint_DrawIcon(graphics, _img_ethernet_icon, payload_x, icons_y, 1.0f, 1.0f, 1.0f);
						payload_x += 27;
						if (infoEthernet.IPAddress != null)
						{	// ok, working connection
							graphics.DrawString(infoEthernet.IPAddress.ToString(), font, Brushes.White, payload_x, payload_text_y);
							return;
						}
						else
						{	// no DHCP / APIPA
							graphics.DrawString(GALMERIX_Localization.GetCurrentLocalization("No IP address"), font, Brushes.Red, payload_x, payload_text_y);
						}
					}
				}
			}
		}
	}
}
