/*
 * Encodes interleaved 16-bit PCM into ALAC frames, one per EncodeFrame call, and returns each
 * frame as a byte array. EncodeFrame writes header fields through writebits, which splits values
 * into writebits_8 calls that pack bits most-significant first into a fresh output_buffer. For
 * compressed frames it splits the channels, takes four FIR coefficients per channel from
 * calculate_predictor_coef_table, turns samples into adaptive prediction errors and Rice-codes
 * them with basterdised_rice_compress. Named marks on encoding_stack record bit positions, so the
 * compressed section can be rolled back and rewritten as raw samples. Coefficients and tail
 * samples carry over between calls, so frames must be encoded in stream order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using SymeZa.AirTunes.Client.Utils;

namespace SymeZa.AirTunes.Client.Alac
{
	/**
	 * ALAC (Apple Lossless Audio Codec) encoder
	 */
	class Encoder
	{
		/// <summary>
		/// Sizes the per-channel coefficient and tail arrays; the encoder itself uses four
		/// coefficients and a five-sample tail, which fit within this bound.
		/// </summary>
		const int MAX_FIR_COEFS = 8;

		/// <summary>
		/// A saved bit-writer cursor (byte index plus bits already filled in that byte), tagged
		/// with a name so unwinding can return the writer to that exact bit.
		/// </summary>
		private struct alac_encoding_mark
		{
			public string name;
			public int output_buffer_i;
			public int output_buffer_bitaccumulator;
		};

		// buffer holding other stuff. basically, fields we don't know 
		// where they go yet embped inside this struct.
		private struct alac_extrainfo
		{
			/// <summary>
			/// In this class only max_samples_per_frame, samplesize and the three rice_ fields are
			/// read; the setinfo_ fields are set in the constructor and only stored.
			/// </summary>
			public uint max_samples_per_frame;
			public byte setinfo_7a;
			public byte samplesize;
			public byte rice_historymult;
			public byte rice_initialhistory;
			public byte rice_kmodifier;
			public byte setinfo_7f;
			public ushort setinfo_80;
			public uint setinfo_82;
			public uint setinfo_86;
			public uint setinfo_8a_rate;
		};

		/// <summary>
		/// Encoding options for the frame. These can be ORd together as a bitmask
		/// </summary>
		[Flags]
		public enum EncoderOptions : uint
		{
			/// <summary>
			/// The flags sit at bit 16 and above, so they can be combined into one uint mask.
			/// </summary>
			ALAC_FRAME_COMPRESS = (1 << 16),
			ALAC_FRAME_RICEZEROS = (1 << 17),
			ALAC_FRAME_SMARTDEINTERLACE = (1 << 18),
			/// <summary>
			/// This value is zero, so it cannot be tested with a mask; little-endian input simply
			/// means ALAC_FRAME_INPUT_BIGENDIAN is absent.
			/// </summary>
			ALAC_FRAME_INPUT_LITTLEENDIAN = (0 << 20),
			ALAC_FRAME_INPUT_BIGENDIAN = (1 << 20)
		};

		/// <summary>
		/// Compression and zero-run coding are on, input is little-endian and smart deinterlacing
		/// is off.
		/// </summary>
		public const EncoderOptions DefaultOptions = EncoderOptions.ALAC_FRAME_COMPRESS | EncoderOptions.ALAC_FRAME_RICEZEROS;

		private EncoderOptions options;
		private int samplesize;
		private int numchannels;

		/// <summary>
		/// Bytes per multichannel sample: 16-bit stereo gives (16 / 8) * 2 = 4, and integer
		/// division drops any bits past a whole byte.
		/// </summary>
		private int bytespersample;

		private byte[] buffer;

		private byte[] output_buffer;
		/// <summary>
		/// Together with output_buffer_i this forms the writer's cursor; it stays in 0..7 and
		/// counts the bits already used in output_buffer[output_buffer_i].
		/// </summary>
		private int output_buffer_bitaccumulator; // used in the bitstream writer
		private int output_buffer_i; // index into output buffer that the bitwriter func is at

		/// <summary>
		/// Per-channel input samples widened to int, for channel a and channel b. They are sized to
		/// max_samples_per_frame, so a frame must not carry more samples per channel than that.
		/// </summary>
		private int[] inputsamples_buffer_a;
		private int[] inputsamples_buffer_b;

		/// <summary>
		/// Per-channel prediction errors that basterdised_rice_compress codes; the same size rule
		/// applies as for the input buffers.
		/// </summary>
		private int[] predicterror_buffer_a;
		private int[] predicterror_buffer_b;

		/// <summary>
		/// The last five input samples of each channel from the previous frame, used to adapt that
		/// frame's coefficients across the boundary.
		/// </summary>
		private int[][] tail_previous_buffer = new int[][] { new int[MAX_FIR_COEFS], new int[MAX_FIR_COEFS] };

		/// <summary>
		/// Per-channel coefficients as the last frame's adaptation left them; have_previous_coefs
		/// says whether each channel's entry is valid yet.
		/// </summary>
		private short[][] previous_coefs = new short[][] { new short[MAX_FIR_COEFS], new short[MAX_FIR_COEFS] };

		private bool[] have_previous_coefs = new bool[2];

		private alac_extrainfo extrainfo;

		/// <summary>
		/// Marks are pushed and popped in nesting order inside EncodeFrame, and
		/// "compression_decision" always lies below "compression".
		/// </summary>
		private Stack<alac_encoding_mark> encoding_stack = new Stack<alac_encoding_mark>();

		/// <summary>
		/// Example: 16-bit stereo at 352 samples per frame gives bytespersample 4 and
		/// MaxOutputBytesPerFrame 352 * 4 * 1.5 + 10 = 2122.
		/// </summary>
		public Encoder(int samplesize, int numchannels, int samplerate, EncoderOptions options, uint samples_per_frame)
		{
			// misc housekeeping
			this.options = options;
			this.samplesize = samplesize;
			this.numchannels = numchannels;

			this.bytespersample = (samplesize / 8) * numchannels;
			this.extrainfo.max_samples_per_frame = samples_per_frame;

			this.extrainfo.setinfo_7a     = 0x00;
			this.extrainfo.samplesize     = (byte) samplesize;
			// EncodeFrame passes these on as the history multiplier (scaled by prediction_type /
			// 4), the starting history and the upper limit for the Rice parameter k.
			this.extrainfo.rice_historymult    = 0x28;
			this.extrainfo.rice_initialhistory = 0x0a;
			this.extrainfo.rice_kmodifier      = 0x0e;
			this.extrainfo.setinfo_7f     = 0x02;
			this.extrainfo.setinfo_80     = 0xff;
			this.extrainfo.setinfo_82     = 0x000020e7;
			this.extrainfo.setinfo_86     = 0x00069fe4; // 434148
			this.extrainfo.setinfo_8a_rate = (uint)samplerate;
			
			this.inputsamples_buffer_a = new int[this.extrainfo.max_samples_per_frame];
			this.inputsamples_buffer_b = new int[this.extrainfo.max_samples_per_frame];
			this.predicterror_buffer_a = new int[this.extrainfo.max_samples_per_frame];
			this.predicterror_buffer_b = new int[this.extrainfo.max_samples_per_frame];

			// With false, each channel's first frame starts from the fixed coefficient table.
			this.have_previous_coefs[0] = false;
			this.have_previous_coefs[1] = false;

			this.buffer = new byte[this.MaxOutputBytesPerFrame * 4];
			
			return;
		}

		/// <summary>
		/// Swaps the two bytes, so 0x1234 becomes 0x3412.
		/// </summary>
		private void _Swap16(ref ushort v)
		{
			ushort s1 = (ushort) ((v & 0xFF) << 8);
				
			ushort s2 = (ushort) ((v & 0xFF00) >> 8);

			v = (ushort) (s1 | s2);
		}

		/// <summary>
		/// Does the same swap on the signed bit pattern: -2 (0xFFFE) becomes 0xFEFF, which is -257.
		/// </summary>
		private void _Swap16(ref short v)
		{
			short s1 = (short)((v & 0xFF) << 8);

			short s2 = (short)((v & 0xFF00) >> 8);

			v = (short)(s1 | s2);
		}

		/// <summary>
		/// Returns -1, 0 or 1 by sign; used to step FIR coefficients by one unit.
		/// </summary>
		private int SIGN_ONLY(int v)
		{
			if(v < 0)
				return -1;
			
			if(v > 0)
				return 1;
			
			return 0;
		}

		public EncoderOptions Options
		{
			get
			{
				return this.options;
			}
			set
			{
				this.options = value;
			}
		}

		public uint MaxSamplesPerFrame
		{
			get
			{
				return this.extrainfo.max_samples_per_frame;
			}
		}

		/// <summary>
		/// Worst-case frame size: raw bytes times 1.5, truncated by the cast, plus 10. EncodeFrame
		/// uses it as the ceiling that forces the uncompressed fallback.
		/// </summary>
		private UInt32 MaxOutputBytesPerFrame
		{
			get
			{
				uint maxoutputbytes = this.MaxSamplesPerFrame * (uint)this.bytespersample;

				// this is what ALAC does
				maxoutputbytes = (uint)(maxoutputbytes * 1.5f);

				maxoutputbytes += 10;
				
				return maxoutputbytes;
			}
		}

		/// <summary>
		/// True when the byte order named by the options differs from the host's, for example
		/// ALAC_FRAME_INPUT_BIGENDIAN set on a little-endian host; matching orders need no swap.
		/// </summary>
		private bool SamplesNeedEndianSwap()
		{
			if((this.Options & EncoderOptions.ALAC_FRAME_INPUT_BIGENDIAN) == EncoderOptions.ALAC_FRAME_INPUT_BIGENDIAN && BitConverter.IsLittleEndian == false)
			{
				return false;
			}
			else if ((this.Options & EncoderOptions.ALAC_FRAME_INPUT_BIGENDIAN) == EncoderOptions.ALAC_FRAME_INPUT_BIGENDIAN && BitConverter.IsLittleEndian == true)
			{
				return true;
			}
			else if ((this.Options & EncoderOptions.ALAC_FRAME_INPUT_BIGENDIAN) == EncoderOptions.ALAC_FRAME_INPUT_BIGENDIAN == false && BitConverter.IsLittleEndian == false)
			{
				return true;
			}
			else if ((this.Options & EncoderOptions.ALAC_FRAME_INPUT_BIGENDIAN) == EncoderOptions.ALAC_FRAME_INPUT_BIGENDIAN == false && BitConverter.IsLittleEndian == true)
			{
				return false;
			}
			
			return false;
		}

		//
		// encoding stack
		//
		 
		private void encoding_mark_push(string name)
		{
			// Saves the current cursor without writing anything; bits written after this point are
			// kept unless an unwind returns to this mark.
			alac_encoding_mark mark = new alac_encoding_mark();

			mark.name = name;
			mark.output_buffer_i = this.output_buffer_i;
			mark.output_buffer_bitaccumulator = this.output_buffer_bitaccumulator;

			this.encoding_stack.Push(mark);

			return;
		}

		/// <summary>
		/// Drops the top mark and keeps every bit written since it, so the cursor does not move.
		/// </summary>
		private void encoding_mark_commit()
		{
			this.encoding_stack.Pop();

			return;
		}

		/// <summary>
		/// Pops marks down to and including the first one called name, keeping all bits; if no mark
		/// matches, the stack ends up empty.
		/// </summary>
		private void encoding_mark_commit_to(string name)
		{
			while (this.encoding_stack.Count > 0)
			{
				alac_encoding_mark mark = this.encoding_stack.Pop();
				
				if (mark.name == name)
					break;
			}

			return;
		}

		/// <summary>
		/// Pops the top mark and moves the cursor back to it, so later writes continue from that
		/// bit.
		/// </summary>
		private void encoding_mark_unwind()
		{
			alac_encoding_mark mark = this.encoding_stack.Pop();

			this.output_buffer_i = mark.output_buffer_i;
			this.output_buffer_bitaccumulator = mark.output_buffer_bitaccumulator;

			return;
		}

		/// <summary>
		/// Pops marks until the named one and moves the cursor back to it, discarding any marks
		/// above it; if no mark matches, the stack ends up empty and the cursor stays put.
		/// </summary>
		private void encoding_mark_unwind_to(string name)
		{
			while (this.encoding_stack.Count > 0)
			{
				alac_encoding_mark mark = this.encoding_stack.Pop();

				if(mark.name == name)
				{
					this.output_buffer_i = mark.output_buffer_i;
					this.output_buffer_bitaccumulator = mark.output_buffer_bitaccumulator;

					break;
				}
			}

			return;
		}

		private void encoding_mark_free_all()
		{
			this.encoding_stack.Clear();

			return;
		}

		// The ALAC frame encoder
		// returns an array of bytes that is the alac frame with headers.
		public byte[] EncodeFrame(Int16[] buffer)
		{
			bool samples_need_endian_swap = SamplesNeedEndianSwap();

			// buffer holds interleaved samples, so this is the count per channel: 704 values in
			// stereo give 352, and a trailing odd value is ignored.
			int sample_count = (buffer.Length / this.numchannels);

			// we create a new buffer per request, one frame at a time; it has room for a compressed
			// frame past the worst case, so the size check can fall back to uncompressed output
			this.output_buffer = new byte[MaxOutputBytesPerFrame * 4];

			// zero out accumulator
			output_buffer_bitaccumulator = 0;
			output_buffer_i = 0;

			// write number of channels to bit stream
			writebits(3, (uint) (this.numchannels - 1));

			// Only one and two channels are handled; any other count leaves just the 3-bit channel
			// field before commitbits.
			switch (this.numchannels)
			{
				// ALAC encodes channels by grouping them into channel 'elements':
				// a SCE for mono and a CPE (channel pair element) for stereo
				case 1:

					// The mono header is 4 and 12 zero bits, a 1-bit partial-frame flag, 2 bits of
					// minbits, a 1-bit flag that is 1 when uncompressed, and for a partial frame a
					// 32-bit sample count.
					UInt32 partial_frame;
					UInt32 compressed;
					UInt32 sample_size;

					// check if we have less samples than max 'frame' samples per block
					partial_frame = (UInt32)(sample_count == this.MaxSamplesPerFrame ? 0 : 1);

					// minbits is always 0 here, so sample_size equals the input sample size of 16.
					UInt32 minbits = 0;

					sample_size = (UInt32)(this.samplesize - minbits * 8);

					// compressed is 1 when ALAC_FRAME_COMPRESS is set, and it drops to 0 if the
					// fallback runs.
					compressed = (UInt32)((this.Options & EncoderOptions.ALAC_FRAME_COMPRESS) == EncoderOptions.ALAC_FRAME_COMPRESS ? 1 : 0);

					writebits(4, 0);
					writebits(12, 0);

					// Partial example: with MaxSamplesPerFrame 352 and 100 samples, partial_frame
					// is 1 and the count 100 follows the uncompressed flag.
					writebits(1, partial_frame);
					writebits(2, minbits);

					// Marks the bit before the uncompressed flag, so the fallback can rewrite that
					// flag and the sample count.
					encoding_mark_push("compression_decision");

					// The flag is inverted: 1 means the frame carries raw samples.
					writebits(1, (UInt32)(compressed == 0x01 ? 0 : 1));
					if (partial_frame > 0)
					{
						writebits(32, (UInt32)sample_count);
					}

					if (compressed == 0x01)
					{
						// encoding_mark_commit pops this inner mark on success; on fallback,
						// encoding_mark_unwind_to discards it together with the outer one.
						encoding_mark_push("compression");

						if (extrainfo.samplesize == 16)
						{
							int sample_i;

							short[] coefs = new short[MAX_FIR_COEFS];

							UInt32 prediction_type = 0x04;
							UInt32 prediction_quantization = 0x9;

							int coefs_num;

							// The interlacing shift and left weight, both zero for one channel.
							writebits(8, 0);
							writebits(8, 0);

							sample_i = 0;
							// Widens each sample to int in channel buffer a, byte-swapping it
							// first when the input order differs from the host's.
							for (; sample_i < sample_count; sample_i++)
							{
								Int16 s = buffer[sample_i];

								if (samples_need_endian_swap)
								{
									_Swap16(ref s);
								}

								this.inputsamples_buffer_a[sample_i] = s;
							}

							// Next come 4 zero bits, 4 bits of quantization (9), 3 bits of
							// prediction_type (4) and a 5-bit coefficient count.
							writebits(4, 0);
							writebits(4, prediction_quantization);
	
							writebits(3, prediction_type);

							calculate_predictor_coef_table(0, this.inputsamples_buffer_a, (int)prediction_quantization, coefs, out coefs_num);

							writebits(5, (uint)coefs_num);

							sample_i = 0;
							for (; sample_i < coefs_num; sample_i++)
							{
								// writebits keeps only the low 16 bits, so a negative short cast
								// to uint goes out as its 16-bit two's complement.
								writebits(16, (uint)coefs[sample_i]);
							}
						
							// The coefficients go into the stream before this call because it
							// adapts them in place; the adapted set is then saved for the next
							// frame.
							predictor_calc_error_fir_adapt(this.inputsamples_buffer_a, sample_count, coefs, coefs_num, (int)prediction_quantization, this.predicterror_buffer_a);
							save_predictor_coef_table(0, coefs_num, coefs);

							// The history multiplier passed here is prediction_type *
							// rice_historymult / 4 = 4 * 40 / 4 = 40.
							int rice_compress_error = basterdised_rice_compress (this.predicterror_buffer_a, sample_count, (int)sample_size, (int)this.extrainfo.rice_initialhistory, (int) this.extrainfo.rice_kmodifier, (int) ((int)prediction_type * (int)this.extrainfo.rice_historymult / 4));
						
							if (rice_compress_error != 0)
							{
								Logger.Write("ALAC: rice failed");
								goto ExitCompress;
							}

							// fall back to uncompressed output if the compressed frame doesn't fit
							if (this.output_buffer_i + (this.output_buffer_bitaccumulator == 0 ? 0 : 1) > this.MaxOutputBytesPerFrame)
							{
								goto ExitCompress;
							}
						}
						this.encoding_mark_commit();
						goto EndCompress;

						ExitCompress:
						{
							Logger.Write("ALAC: unwinding compression (1)");

							// Rewinds to before the uncompressed flag, dropping both marks, then
							// pushes "compression_decision" again so the later commit_to still
							// finds it.
							compressed = 0;
							this.encoding_mark_unwind_to("compression_decision");
							this.encoding_mark_push("compression_decision");
							// Rewrites the flag as 1 (uncompressed) and, for a partial frame,
							// writes the sample count again.
							this.writebits(1, (UInt32)(compressed == 0x01 ? 0 : 1));
							if (partial_frame > 0)
							{
								this.writebits(32, (UInt32)sample_count);
							}
							goto EndCompress;
						}

						EndCompress:
						{
						}
					}

					// Gives the same answer as samples_need_endian_swap, because the options are
					// simply read again.
					bool swap_samples = SamplesNeedEndianSwap();

					if (compressed != 0x01)
					{
						if (extrainfo.samplesize == 16)
						{
							for (int i = 0; i < sample_count; i++)
							{
								// The cast keeps the 16-bit pattern, so -1 goes out as 0xFFFF.
								UInt16 audiobits = (UInt16) (buffer[(i*1)]);

								if (swap_samples)
								{
									_Swap16(ref audiobits);
								}

								writebits(16, audiobits);
							}
						}
						else
						{
							Logger.Write("FIXME: not 16bps");
						}
					}

					// Pops "compression_decision" and anything above it, leaving the stack as it
					// was before this frame.
					encoding_mark_commit_to("compression_decision");
			
					break;
				case 2:
					partial_frame = (UInt32)(sample_count == this.MaxSamplesPerFrame ? 0 : 1);

					// minbits is 0, and the stereo sample size is one bit wider (17 for 16-bit
					// input), since a difference of two 16-bit values can need 17 bits.
					minbits = 0;
		
					// stereo - interlaced and bog standard
					sample_size = (UInt32)(this.samplesize - minbits * 8 + 1);
					compressed = (UInt32)((this.Options & EncoderOptions.ALAC_FRAME_COMPRESS) == EncoderOptions.ALAC_FRAME_COMPRESS ? 1 : 0);

					writebits(4, 0);
					writebits(12, 0);

					writebits(1, partial_frame);
					writebits(2, minbits);
					encoding_mark_push("compression_decision");

					writebits(1, (UInt32)(compressed == 0x01 ? 0 : 1));
					if (partial_frame != 0)
					{
						writebits(32, (UInt32)sample_count);
					}
					if (compressed != 0x00)
					{

						encoding_mark_push("compression");

						if (extrainfo.samplesize == 16)
						{
							short[] interlacing_coefs_a = new short[MAX_FIR_COEFS];
							short[] interlacing_coefs_b = new short[MAX_FIR_COEFS];

							byte interlacing_shift;
							byte interlacing_leftweight;

							int interlacing_coefs_num_a, interlacing_coefs_num_b;

							UInt32 prediction_type;

							UInt32 prediction_quantization;

							prediction_type = 4;
							prediction_quantization = 9;

							interlacing_shift = 0;
							interlacing_leftweight = 0;

							// Without this option, or when the channels differ anywhere, shift and
							// weight stay 0 and the channels are coded as plain left and right.
							if ((Options & EncoderOptions.ALAC_FRAME_SMARTDEINTERLACE) == EncoderOptions.ALAC_FRAME_SMARTDEINTERLACE)
							{
								find_deinterlace_16(buffer, this.numchannels, sample_count, ref interlacing_shift, ref interlacing_leftweight);
							}
					
							writebits(8, interlacing_shift);
							writebits(8, interlacing_leftweight);

							// Fills buffers a and b, one per channel, applying the endian swap
							// and, when leftweight is nonzero, the mid/side transform.
							deinterlace_16(buffer, this.inputsamples_buffer_a, this.inputsamples_buffer_b, this.numchannels, sample_count, interlacing_shift, interlacing_leftweight, samples_need_endian_swap);
					
							// Channel a's predictor header and coefficients are written, then
							// channel b's, both before any residuals.
							writebits(4, 0);
							writebits(4, prediction_quantization);
							writebits(3, prediction_type);
							calculate_predictor_coef_table(0, this.inputsamples_buffer_a, (int)prediction_quantization, interlacing_coefs_a, out interlacing_coefs_num_a);

							writebits(5, (uint) interlacing_coefs_num_a);
							int i = 0;
							for (; i < interlacing_coefs_num_a; i++)
							{
								writebits(16, (uint)interlacing_coefs_a[i]);
							}

							writebits(4, 0);
							writebits(4, prediction_quantization);
							writebits(3, prediction_type);
							// Channel index 1 keeps channel b's coefficient history and tail
							// separate from channel a's.
							calculate_predictor_coef_table(1, this.inputsamples_buffer_b, (int)prediction_quantization, interlacing_coefs_b, out interlacing_coefs_num_b);

							interlacing_coefs_num_b = 4;
							writebits(5, (uint)interlacing_coefs_num_b);
							i = 0;
							for (; i < interlacing_coefs_num_b; i++)
							{
								writebits(16, (uint)interlacing_coefs_b[i]);
							}

							// Residuals are coded for channel a first, then channel b; a Rice
							// failure in either one abandons the whole compressed section.
							predictor_calc_error_fir_adapt(this.inputsamples_buffer_a, sample_count, interlacing_coefs_a, interlacing_coefs_num_a, (int)prediction_quantization, this.predicterror_buffer_a);
							save_predictor_coef_table (0, interlacing_coefs_num_a, interlacing_coefs_a);	
							int rice_compress_error = basterdised_rice_compress (this.predicterror_buffer_a, sample_count, (int)sample_size, (int)extrainfo.rice_initialhistory, (int)extrainfo.rice_kmodifier, (int)prediction_type * extrainfo.rice_historymult / 4); 
							if (rice_compress_error != 0)
							{
								Logger.Write("ALAC: rice failed");
								goto ExitCompress;
							}

							predictor_calc_error_fir_adapt(this.inputsamples_buffer_b, sample_count, interlacing_coefs_b, interlacing_coefs_num_b, (int)prediction_quantization, this.predicterror_buffer_b);
							save_predictor_coef_table (1, interlacing_coefs_num_b, interlacing_coefs_b);
							rice_compress_error = basterdised_rice_compress (this.predicterror_buffer_b, sample_count, (int)sample_size, (int)extrainfo.rice_initialhistory, (int)extrainfo.rice_kmodifier, (int)prediction_type * (int)extrainfo.rice_historymult / 4); 
							if (rice_compress_error != 0)
							{
								Logger.Write("ALAC: rice failed");
								goto ExitCompress;
							}

							// fall back to uncompressed output if the compressed frame doesn't fit
							if(this.output_buffer_i + (this.output_buffer_bitaccumulator == 0 ? 0 : 1) > this.MaxOutputBytesPerFrame)
							{
								goto ExitCompress;
							}
						}
						this.encoding_mark_commit();
						goto EndCompress;

						ExitCompress:
						{
							Logger.Write("ALAC: unwinding compression (2)");
							compressed = 0x00;
							this.encoding_mark_unwind_to("compression_decision");
							this.encoding_mark_push("compression_decision");
							this.writebits(1, (UInt32)(compressed == 0x01 ? 0 : 1));
							if (partial_frame != 0x00)
							{
								this.writebits(32, (UInt32)sample_count);
							}
							goto EndCompress;
						}
				
						EndCompress:
						{
						}
					}
					// Raw stereo output writes the interleaved pairs, first value then second for
					// each sample.
					swap_samples = samples_need_endian_swap;
					if (compressed != 0x01)
					{
						if (extrainfo.samplesize == 16)
						{
							for (int i = 0; i < sample_count; i++)
							{
								UInt16 audiobits1 = (UInt16)buffer[(i * 2) + 0];
								UInt16 audiobits2 = (UInt16)buffer[(i * 2) + 1];
			
								if (swap_samples)
								{
									_Swap16(ref audiobits1);
									_Swap16(ref audiobits2);
								}
								writebits(16, audiobits1);
								writebits(16, audiobits2);
							}
						}
						else
						{
							Logger.Write("FIXME: not 16bps");
						}
					}

					encoding_mark_commit_to("compression_decision");
					break;
			}

			// Flushes the partial byte and appends four zero bytes; the result is a copy trimmed
			// to output_buffer_i, so 100 written bits give 13 + 4 = 17 bytes.
			commitbits();

			byte[] results = new byte[output_buffer_i];
			Array.Copy(output_buffer, results, output_buffer_i);
			return results;
		}

		private void commitbits()
		{
			// A partly filled byte is rounded up to a whole one before the four zero bytes are
			// written after it; output_buffer's 4x sizing leaves room for them.
			if (output_buffer_bitaccumulator != 0)
				output_buffer_i++;

			output_buffer_bitaccumulator = 0;

			// 32 bit alignment
			for (int i = 0; i < 4; i++)
			{
				output_buffer[output_buffer_i] = 0;
				output_buffer_i++;
			}
		}

		/// <summary>
		/// Packs 1 to 8 bits into the stream most-significant first, spilling into the next byte
		/// when they don't fit. Example: with 6 bits used, writing 0b101 puts 0b10 in the current
		/// byte's low two bits and 0b1 at the top of the next byte (0x80), leaving 1 bit used.
		/// </summary>
		private void writebits_8(int bits, uint bit)
		{
			int output_buffer_free_bits = 8 - output_buffer_bitaccumulator;
			// Fitting case example: with 0 bits used, writing 3 bits 0b101 yields byte 0xA0 with 3
			// bits used.
			uint input_masked_to_bits = 0;

			// IF requested number of bits to encode is less than the number of bits available in our output buffer
			if (bits <= output_buffer_free_bits)
			{
				// IF we have all free bits, zero out the output buffer
				if (output_buffer_free_bits == 8)
					output_buffer[output_buffer_i] = 0;

				// move the bits to the first free position
				input_masked_to_bits = (byte)(bit << (output_buffer_free_bits - bits));

				// keep only the bits we want to encode
				input_masked_to_bits &= (uint)((255 >> (8 - bits)) << (output_buffer_free_bits - bits));

				// Set the bits we want fired, if any, on output buffer
				output_buffer[output_buffer_i] |= (byte)input_masked_to_bits;

				// Update output buffer bitfield
				output_buffer_bitaccumulator += bits;

				// If we have 'no' more room, increment our output buffer counter and reset the buffer bitfield
				if (output_buffer_bitaccumulator == 8)
				{
					// The byte is full, so the cursor moves to a new one; the next call sees 8
					// free bits and clears that byte first.
					output_buffer_i++;
					output_buffer_bitaccumulator = 0;
				}
			}
			// else if we want more bits that are available
			else
			{
				// write the most significant bits, the ones that fit, to the suffix of our output buffer
				input_masked_to_bits = (byte)(bit >> (bits - output_buffer_free_bits));

				// Masks to the free low bits, so stray high bits of bit cannot disturb bits
				// already in the byte.
				input_masked_to_bits &= (uint)(255 >> (8 - output_buffer_free_bits));
					
				// set the next free bits to fire
				output_buffer[output_buffer_i] |= (byte)input_masked_to_bits;

				// subtract the ones we wrote out of our bits
				bits -= output_buffer_free_bits;

				// increment our output byte
				output_buffer_i++;

				// memset next output byte to zero
				output_buffer[output_buffer_i] = 0;

				// shift the leftover bits to the top of the next byte
				input_masked_to_bits = (byte)(bit << (8 - bits));

				// Keeps only the top bits of the new byte, which was cleared just above.
				input_masked_to_bits &= 0xFFu << (8 - bits);

				output_buffer[output_buffer_i] |= (byte)input_masked_to_bits;

				// set the bit accumulator to memorialize the number of bits we wrote
				this.output_buffer_bitaccumulator = bits;
			}
		}

		/// <summary>
		/// Writes the low bits bits of bit, most-significant first, in chunks of at most 8, and
		/// drops any higher bits. Example: writebits(12, 0xABC) writes 0xAB and then 0xC. A count
		/// of 0 or less writes nothing.
		/// </summary>
		private void writebits(int bits, uint bit)
		{
			while (bits > 0)
			{
				int n = bits < 8 ? bits : 8;
				// shift the bits to the right until they're rite justified
				uint rightJustifiedBits = (uint)(bit >> (bits - n));
				// Limits the chunk to n bits, so each writebits_8 call gets a value of at most n
				// bits.
				rightJustifiedBits &= (uint)(255 >> (8 - n));
				writebits_8(n, rightJustifiedBits);
				bits -= n;
			}
		}

		/// <summary>
		/// Always yields four coefficients. A channel's first frame takes the fixed table; later
		/// frames take previous_coefs[channel], adapted in place over the old tail and the first
		/// new samples and then copied out. Finally the array's last five entries are stored as the
		/// next tail.
		/// </summary>
		private void calculate_predictor_coef_table(int channel, int[] buffer, int predictor_quantization, short[] coefs_out, out int coefs_num)
		{
			coefs_num = 4;

			// if we dont have previous coefs, start from a fixed table
			if (!this.have_previous_coefs[channel])
			{
				coefs_out[0] = 1216;
				coefs_out[1] = -928;
				coefs_out[2] = -64;
				coefs_out[3] = 0;
			}
			else
			{
				// building previous sample from tail of last buffer, and new buffer samples
				int[] previous_sample = new int[(coefs_num + 1) * 2];

				// A ten-entry window: entries 0..4 hold the previous tail and entries 5..9 the
				// first five samples of this buffer.
				Array.Copy(this.tail_previous_buffer[channel], previous_sample, coefs_num + 1);
				Array.Copy(buffer, 0, previous_sample, coefs_num + 1, coefs_num + 1);

				// adapt the previous coefs across the frame boundary
				for (int i = 0; i < (coefs_num + 1); i++)
				{
					// Step i predicts window[i + 5] from window[i..i + 4], so the five steps cover
					// exactly the five new samples; only the coefficient adaptation is kept, and
					// the returned errors are discarded.
					predictor_calc_error_fir_adapt_subframe(previous_sample, (int) i, previous_coefs[channel], (int) coefs_num, predictor_quantization);
				}

				for (int i = 0; i < (coefs_num); i++)
				{
					coefs_out[i] = previous_coefs[channel][i];
				}
			}

			// add NEW stuff from our tail to our tail buffer
			Array.Copy(buffer, buffer.Length - (coefs_num + 1), this.tail_previous_buffer[channel], 0, coefs_num + 1);
			
			return;
		}

		/// <summary>
		/// Predicts samples_buffer[index + n + 1] from the n samples before it, taken relative to
		/// samples_buffer[index], then nudges coefficients by one toward a smaller error. Example:
		/// q = 9 and equal samples of 100 give a weighted sum of 0 and a prediction of ((256 + 0)
		/// &gt;&gt; 9) + 100 = 100; a next sample of 103 returns 3, and no coefficient changes
		/// because every difference is 0.
		/// </summary>
		private int predictor_calc_error_fir_adapt_subframe(int[] samples_buffer, int index, short[] predictor_coef_table, int predictor_coef_num, int predictor_quantization)
		{
			// FIR prediction over the previous samples, followed by a sign-sign LMS
			// adaptation of the coefficient table in place. Returns the prediction error.

			int outval;
			int sign_coefs_j = 0;

			int j;
			for (j = 0; j < predictor_coef_num; j++)
			{
				// Coefficient j weights sample index + n - j, so coefficient 0 goes with the
				// newest of the n samples.
				sign_coefs_j += (samples_buffer[(int)index + (int)predictor_coef_num - j] - samples_buffer[(int)index]) * (int) predictor_coef_table[j];
			}

			// Adds half of 2^q before the shift so the result rounds rather than truncates: 1 << 8
			// = 256 for q = 9.
			int predictor = (1 << (predictor_quantization - 1)) + sign_coefs_j;

			predictor >>= predictor_quantization;
			predictor += (samples_buffer[index]);

			outval = samples_buffer[index + predictor_coef_num + 1] - predictor; 

			// error_val keeps the true error, while outval is used up by the adaptation loops
			// below.
			int error_val = outval;

			if (outval == 0)
			{
				// no error, so we skip adapting our coeffs
			}
			else if (outval > 0)
			{
				// Walks from the last coefficient (oldest sample) to the first and moves each by
				// the sign of its sample minus the base. The loop stops once the remaining error,
				// reduced each time by (|difference| >> q) * (n - i), is no longer positive.
				for (int i = predictor_coef_num - 1; i >= 0 && outval > 0; i--)
				{
					int tab = samples_buffer[index] - samples_buffer[index + predictor_coef_num - i];
					int sign, sgn_tab;

					sign = SIGN_ONLY(tab);
					sgn_tab = sign;
					predictor_coef_table[i] -= (short)sgn_tab;
					tab *= sign;

					outval -= (tab >> predictor_quantization) * (predictor_coef_num - i);
				}
			}
			else
			{
				// Mirrors the positive case: each coefficient moves the opposite way, and the loop
				// runs while the remaining error stays negative.
				for (int i = predictor_coef_num - 1; i >= 0 && outval < 0; i--)
				{
					int tab = samples_buffer[index] - samples_buffer[index + predictor_coef_num - i];
					int sign, sgn_tab;

					sign = -SIGN_ONLY(tab);
					sgn_tab = sign;
					predictor_coef_table[i] -= (short)sgn_tab;
					tab *= sign;

					outval -= (tab >> predictor_quantization) * (predictor_coef_num - i);
				}
			}

			return error_val;
		}

		/// <summary>
		/// Fills error_out for samples entries. Entry 0 is the first sample itself, entries 1..n
		/// are first differences, and each later entry i is the adaptive FIR error for sample i.
		/// With n = 4: out[1] = s1 - s0, and out[5] is predicted from s0..s4. predictor_coef_table
		/// is adapted in place along the way.
		/// </summary>
		private void predictor_calc_error_fir_adapt(int[] samples_buffer, int samples, short[] predictor_coef_table, int predictor_coef_num, int predictor_quantization, int[] error_out)
		{
			error_out[0] = samples_buffer[0];
			// without coefs the samples are passed through
			if (predictor_coef_num == 0)
			{
				if (samples <= 1)
					return;

				for (int i = 0; i < samples - 1; i++)
					error_out[i + 1] = samples_buffer[i + 1];

				return;
			}

			if (predictor_coef_num == 31)
			{
				return;
			}

			// the first samples are stored as plain deltas
			int i2 = 0;
			for (; i2 < predictor_coef_num; i2++)
			{
				int estimate = samples_buffer[i2 + 1] - samples_buffer[i2];
				error_out[i2 + 1] = estimate;
			}

			int sample_index = 0;
			// sample_index trails i by n + 1, so each call's window ends just before the sample it
			// predicts.
			for (int i = predictor_coef_num + 1; i < samples; i++)
			{
				error_out[i] = predictor_calc_error_fir_adapt_subframe(samples_buffer, (int) sample_index, predictor_coef_table, (int) predictor_coef_num, (int)predictor_quantization);
				sample_index += 1;
			}
		}

		/// <summary>
		/// Copies the adapted coefficients and marks the channel, so its next frame adapts these
		/// instead of starting from the fixed table.
		/// </summary>
		private void save_predictor_coef_table(int channel, int coefs_num, short[] coefs_save)
		{
			for (int i = 0; i < coefs_num; i++)
			{
				this.previous_coefs[channel][i] = coefs_save[i];
			}

			this.have_previous_coefs[channel] = true;
		}

		/// <summary>
		/// Writes each error as an unsigned value coded with a parameter k that follows a running
		/// history of recent magnitudes, and codes runs of zeros separately while the history is
		/// low. Returns 1 when an escaped value needs more than samplesize bits and 0 otherwise;
		/// bits already written stay in the stream either way.
		/// </summary>
		private int basterdised_rice_compress(int[] input_buffer, int input_size, int samplesize, int rice_initialhistory, int rice_kmodifier, int rice_historymult)
		{
			int history = rice_initialhistory;
			int sign_modifier = 0;

			// The low samplesize bits set: 0xFFFF for 16 and 0x1FFFF for 17.
			uint low_bit_mask = (uint) (UInt32.MaxValue >> (32 - samplesize));

			for(int i = 0; i < input_size; i++)
			{
				// encode the sign in the lowest bit
				int sample = input_buffer[i];
				// Folds the sign into the low bit, so 5 becomes 10 and -5 becomes 9; right after a
				// zero run, sign_modifier is 1 and takes one more off.
				bool sample_is_negative = false;

				if (sample < 0)
				{
					sample *= -1;
					sample_is_negative = true;
				}

				sample <<= 1; // multiply by 2

				sample -= sign_modifier;

				if (sample_is_negative)
				{
					sample--;
				}

				int mb;
				int sample_mb;
				int m_trunc_small;
				int sample_lsb = 0;

				// Works out to k = min(31 - clz((history >> 9) + 3), rice_kmodifier). Example:
				// history 10 gives clz(3) = 30, so 31 - 14 - 30 = -13 < 0 and k = -13 + 14 = 1.
				sample_mb = 31 - rice_kmodifier - count_leading_zeros((history >> 9) + 3);

				if (sample_mb < 0)
				{
					sample_mb += rice_kmodifier;
				}
				else
				{
					sample_mb = rice_kmodifier;
				}

				// Finds the quotient for divisor 2^k - 1 and the remainder plus one. Example: with
				// k = 3 and sample 20, m = 20 >> 3 = 2, mb = 2 * 7 = 14 and sample_lsb = 20 - 14 +
				// 1 = 7; 7 fits in 3 bits, so the loop ends and mb becomes 20.
				if (sample_mb != 1) 
				{
					int sample_mb_windowish = 0;
					do {
						m_trunc_small = sample + (sample_mb_windowish << sample_mb) >> sample_mb;

						mb = (m_trunc_small << sample_mb) - m_trunc_small;

						sample_lsb = sample - mb + 1;

						mb += sample_lsb - 1;

						sample_mb_windowish++;
					} while ((sample_lsb & (1 << sample_mb) - 1) != sample_lsb);
				}
				else
				{
					// low num of bits
					m_trunc_small = sample;
					// With k = 1 the value itself is the unary count, and no remainder bits
					// follow.
					mb = sample;
				}

				// A quotient up to 8 goes out as that many 1 bits and a 0, followed by k bits of
				// sample_lsb, or k - 1 zero bits when sample_lsb is 1 or less. Example: k = 3,
				// sample 20 gives 1, 1, 0 and then 111.
				if (m_trunc_small <= 8) 
				{
					while (m_trunc_small-- > 0)
					{
						writebits(1, 1);
					}

					writebits(1, 0);

					if (sample_mb != 1 && sample_lsb > 1)
					{
						writebits(sample_mb, (UInt32) sample_lsb);
					}
					else if (sample_mb != 1)
					{
						writebits(sample_mb - 1, 0);
					}
            
				}
				else 
				{
					// escape and write the sample as is
					for (int j = 0; j <= 8; j++) 
					{
						writebits(1, 1);
					}

					// After nine 1 bits the value goes out raw; writebits keeps only its low
					// samplesize bits, so a value above low_bit_mask returns 1 and EncodeFrame
					// falls back to raw output.
					writebits(samplesize, (UInt32) sample);

					if ((UInt32) sample > low_bit_mask)
					{
						return 1;
					}
				}

				// start updating rice history
				history += (mb + sign_modifier) * rice_historymult - ((history * rice_historymult) >> 9);

				// History update above, worked: history 10, multiplier 40, mb 6 and no modifier
				// give 10 + 240 - (400 >> 9) = 250. The modifier is then cleared, so only the
				// sample right after a zero run gets it.
				sign_modifier = 0;

				// A value above 65535 pins history at 65535.
				if(sample > UInt16.MaxValue)
				{
					history = UInt16.MaxValue;
				}

				// try to account for runs of zeroes
				if (history < 128 && (i + 1 < input_size))
				{
					// With history under 128 and input left, the run of zeros that follows is
					// counted and coded even when it is empty, and the next coded sample gets
					// sign_modifier 1.
					int sampleBufferOffset = 0;

					sign_modifier = 1;

					// Counts consecutive zero errors after i without running past input_size.
					for (; i + 1 + sampleBufferOffset < input_size && input_buffer[i + 1 + sampleBufferOffset] == 0; sampleBufferOffset++)
					{
					}

					if ((this.Options & EncoderOptions.ALAC_FRAME_RICEZEROS) == EncoderOptions.ALAC_FRAME_RICEZEROS)
					{
						int lsb;
						int m_tmp;
						int n_tmp;

						int v = 0;
						// k for the run: history 0 gives clz(0) = 32, plus (16 >> 6) = 0, minus
						// 24, so k_n = 8; history 100 gives 25 + 1 - 24 = 2.
						int k_n = count_leading_zeros(history) + ((history + 16) >> 6) - 24;
						
						do 
						{
							n_tmp = sample + (v << k_n) >> k_n;
							m_tmp = (n_tmp << k_n) - n_tmp;

							lsb = sampleBufferOffset - m_tmp + 1;
							m_tmp += lsb - 1;

							v++;
						} while ((lsb & ((1 << k_n) - 1)) != lsb);

						// Uses the same layout as a sample: a unary count up to 8, a 0 and then
						// the remainder; a larger count escapes with nine 1 bits and the run
						// length in 16 bits.
						if (n_tmp <= 8)
						{
							while(n_tmp-- > 0)
							{
								writebits(1, 1);
							}

							writebits(1, 0);

							if (lsb > 1)
							{
								writebits(k_n, (UInt32) lsb);
							}
							else
							{
								writebits(k_n - 1, 0);
							}
						}
						else
						{
							for (int n = 0; n <= 8; n++)
							{
								writebits(1, 1);
							}
							writebits(16, (UInt32) sampleBufferOffset);
						}
					}
					else
					{
						// do not do basterdised rice here, just write out 0 rice followed by 16 bits
						for (int n = 0; n <= 8; n++)
						{
							writebits(1, 1);
						}
						writebits(16, (UInt32) sampleBufferOffset);
					}

					// advance our index over trailing zeros
					i += sampleBufferOffset;

					// reinit rice history
					history = 0;
				}
			}

			return 0;
		}

		/// <summary>
		/// Counts the leading zero bits of a 32-bit int by testing bytes from the top, then a
		/// nibble, then single bits. Examples: 3 gives 30, 0x12345 gives 15, 0 gives 32, and any
		/// negative value gives 0 because its sign bit is set.
		/// </summary>
		private static int count_leading_zeros(int input)
		{
			int val;
			int num_bits = 0;

			val = input >> 24;
			if (val == 0)
			{
				num_bits += 8;
				val = input >> 16;
				if ((val & 0xFF) == 0)
				{
					num_bits += 8;
					val = input >> 8;
					if ((val & 0xFF) == 0)
					{
						num_bits += 8;
						val = input;
						if ((val & 0xFF) == 0)
						{
							num_bits += 8;
							return num_bits;
						}
					}
				}
			}
			if ((val & 0xF0) == 0)
			{
				num_bits += 4;
			}
			else
			{
				val >>= 4;
			}
			if ((val & 0x8) != 0)
			{
				return num_bits;
			}
			if ((val & 0x4) != 0)
			{
				return num_bits + 1;
			}
			if ((val & 0x2) != 0)
			{
				return num_bits + 2;
			}
			if ((val & 0x1) != 0)
			{
				return num_bits + 3;
			}
			
			return num_bits + 4;
		}

		// splits the interleaved input into one buffer per channel
		private void deinterlace_16(Int16[] buffer, int[] buffer_out_a, int[] buffer_out_b, int numchannels, int numsamples, byte interlacing_shift, byte interlacing_leftweight, bool swap_samples)
		{
			// With a weight, channel b gets first minus second and channel a gets second plus
			// (difference * weight) >> shift. With weight 1 and shift 0, channel a is the first
			// sample again: 10 and 4 give b = 6 and a = 4 + 6 = 10.
			if (interlacing_leftweight != 0)
			{
				for(int i = 0; i < numsamples; i++)
				{
					Int16 trace1, trace2;

					// Only the first two values of each interleaved frame are used, and the byte
					// swap happens before the arithmetic.
					trace1 = buffer[i * numchannels ] ;
					trace2 = buffer[i * numchannels + 1];
					

					if (swap_samples)
					{
						_Swap16(ref trace1);
						_Swap16(ref trace2);
					}

					// Mid and side, the way the decoder takes them apart again.
					buffer_out_b[i] = trace1 - trace2;
					buffer_out_a[i] = trace2 + ((buffer_out_b[i] * interlacing_leftweight) >> interlacing_shift);
				}

				return;
			}

			// Without a weight, the channels are copied apart unchanged after any byte swap.
			for(int i = 0; i < numsamples; i++)
			{
				Int16 trace1, trace2;

				trace1 = buffer[i * numchannels ] ;
				trace2 = buffer[i * numchannels + 1];
				
				if (swap_samples)
				{
					_Swap16(ref trace1);
					_Swap16(ref trace2);
				}

				buffer_out_a[i] = trace1;
				buffer_out_b[i] = trace2;
			}

			return;
		}

		// looks at the difference between the two channels; identical channels get a left weight of one
		void find_deinterlace_16(Int16[] buffer, int numchannels, int numsamples, ref byte interlacing_shift, ref byte interlacing_leftweight)
		{
			// Only when every first-minus-second difference is zero are the outputs set, to shift
			// 0 and weight 1, which leaves channel b all zeros; otherwise they keep the caller's
			// values, which EncodeFrame sets to 0 beforehand.
			long max_difference = 0;
			int min_difference = 0;

			for (int i = 0; i < numsamples; i++)
			{
				int rx = buffer[i * numchannels];
				int ry = buffer[i * numchannels + 1];
				int difference = rx - ry;

				if (difference > max_difference)
				{
					max_difference = difference;
				}

				if (difference < min_difference)
				{
					min_difference = difference;
				}
			}

			if (max_difference == 0 && min_difference == 0)
			{
				interlacing_shift = 0;
				interlacing_leftweight = 1;
			}
		}
	}
}
