/*
 * Shows each sender's session as a row of six text columns, beside the album art shared by all
 * sessions. AddConnection hooks the session's events. Each hook logs on the raising thread and
 * queues its change to the window's thread with BeginInvoke, so the row map and the list are
 * touched only there. The row itself is made by a queued call after the hooks, and updates for a
 * session that has no row are dropped.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace SymeZa.AirTunes.Server
{
	/// <summary>
	/// The receiver's main window: one row per connected sender with what its session reports,
	/// and the album art last received.
	/// </summary>
	public class ServerWindow : Form
	{
		private ListView mSenders = new ListView();
		private PictureBox mAlbumArt = new PictureBox();
		private Dictionary<Connection, ListViewItem> mRows = new Dictionary<Connection, ListViewItem>();

		public ServerWindow()
		{
			Text = "SymeZa AirTunes";
			ClientSize = new Size(640, 240);

			mAlbumArt.Dock = DockStyle.Right;
			mAlbumArt.Width = 160;
			mAlbumArt.SizeMode = PictureBoxSizeMode.Zoom;

			mSenders.Dock = DockStyle.Fill;
			mSenders.View = View.Details;
			foreach (string column in new string[] { "Sender", "Health", "Volume", "Title", "Artist", "Album" })
			{
				mSenders.Columns.Add(column, 90);
			}

			Controls.Add(mSenders);
			Controls.Add(mAlbumArt);
		}

		/// <summary>
		/// Shows the session from now on; its events arrive on network threads.
		/// </summary>
		public void AddConnection(Connection connection)
		{
			connection.StatusTextChanged += (sender, e) => Show(connection, 0, connection.HumanReadablePeerName);
			connection.HealthChanged += (sender, e) => Show(connection, 1, connection.Health.ToString());
			connection.PlaybackVolumeChanged += (sender, e) =>
				Show(connection, 2, connection.PlaybackVolume.ToString("0.00", CultureInfo.InvariantCulture));
			connection.MetadataChanged += (sender, e) =>
			{
				Show(connection, 3, e.Metadata[Connection.AFSMetadataTitleKey]);
				Show(connection, 4, e.Metadata[Connection.AFSMetadataArtistKey]);
				Show(connection, 5, e.Metadata[Connection.AFSMetadataAlbumKey]);
			};
			connection.MetadataImageChanged += (sender, e) =>
			{
				Logger.Write("{0}: album art {1}x{2}", connection.HumanReadablePeerName, e.Image.Width, e.Image.Height);
				// Only the image from the most recent event stays shown, whichever session sent
				// it.
				BeginInvoke((MethodInvoker)delegate { mAlbumArt.Image = e.Image; });
			};
			connection.DidStop += (sender, e) => BeginInvoke((MethodInvoker)delegate
			{
				mSenders.Items.Remove(mRows[connection]);
				mRows.Remove(connection);
			});

			BeginInvoke((MethodInvoker)delegate
			{
				// Initial values are read when this queued call runs; the three metadata columns
				// start empty and are filled later by MetadataChanged.
				ListViewItem row = new ListViewItem(new string[] { connection.HumanReadablePeerName, connection.Health.ToString(),
					connection.PlaybackVolume.ToString("0.00", CultureInfo.InvariantCulture), "", "", "" });
				mRows[connection] = row;
				mSenders.Items.Add(row);
			});
		}

		/// <summary>
		/// column is an index into the six columns added in the constructor: 0 sender, 1 health, 2
		/// volume, and 3 to 5 title, artist and album.
		/// </summary>
		private void Show(Connection connection, int column, string value)
		{
			// The log names the value by its column header, for example "Volume 0.50".
			Logger.Write("{0}: {1} {2}", connection.HumanReadablePeerName, mSenders.Columns[column].Text, value);
			BeginInvoke((MethodInvoker)delegate
			{
				ListViewItem row;
				if (mRows.TryGetValue(connection, out row))
				{
					row.SubItems[column].Text = value;
				}
			});
		}
	}
}
