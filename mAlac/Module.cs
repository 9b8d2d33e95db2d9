/*
 * Decodes one ALAC frame at a time into interleaved little-endian 16-bit PCM. create_alac builds
 * an alac_file whose work buffers, sized to the largest frame, are reused by every decode_frame
 * call. decode_frame points the bit reader at the frame, reads the header, and for compressed
 * frames runs Rice decoding of each channel's residuals into the error buffers and then the
 * adaptive FIR predictor into the output buffers, before undoing stereo mixing and packing the
 * samples. Uncompressed frames are read as raw sign-extended samples instead. Every bit helper
 * advances the same index and bit accumulator in the alac_file, so reads happen strictly in stream
 * order and calls on one alac_file must not overlap.
 */
using System;

namespace mAlac
{
    /// <summary>
    /// One decoder's stream parameters and work buffers, kept from frame to frame.
    /// </summary>
    class alac_file
    {
        /// <summary>
        /// Bits per sample of the stream; decode_frame derives readsamplesize and the raw sample
        /// width from it.
        /// </summary>
        public int samplesize;
        public int numchannels;
        /// <summary>
        /// Bytes of one sample across all channels, e.g. (16 / 8) * 2 = 4 for 16-bit stereo.
        /// </summary>
        public int bytespersample;

        /// <summary>
        /// Samples per channel in a full frame; it is both the default count and the upper bound
        /// for frames that give their own size.
        /// </summary>
        public int setinfo_max_samples_per_frame;
        /// <summary>
        /// Rice parameters passed to basterdised_rice_decompress; the history mult is scaled per
        /// channel by its modifier / 4.
        /// </summary>
        public int setinfo_rice_historymult;
        public int setinfo_rice_initialhistory;
        public int setinfo_rice_kmodifier;

        /// <summary>
        /// Bit reader state: the current byte and the next bit within it, bit 0 being the most
        /// significant.
        /// </summary>
        public byte[] input_buffer;
        public int input_buffer_index;
        public int input_buffer_bitaccumulator;

        /// <summary>
        /// Residuals of the first (a) and second (b) channel, written by Rice decoding and read by
        /// the predictor.
        /// </summary>
        public int[] predicterror_buffer_a;
        public int[] predicterror_buffer_b;
        /// <summary>
        /// Reconstructed samples of each channel, interleaved into PCM at the end of decode_frame.
        /// </summary>
        public int[] outputsamples_buffer_a;
        public int[] outputsamples_buffer_b;
    }

    /// <summary>
    /// The ALAC frame decoder: Rice-coded residuals, adaptive FIR prediction and stereo
    /// decorrelation, or raw samples for uncompressed frames.
    /// </summary>
    static class Module
    {
        /// <summary>
        /// The most 1 bits a Rice quotient may take; one more is an escape to a raw value.
        /// </summary>
        const int RICE_THRESHOLD = 8;

        /// <summary>
        /// No magic cookie is passed, so the stream parameters are the ones the sender's encoder
        /// writes: history mult 40, initial history 10, k modifier 14.
        /// </summary>
        public static alac_file create_alac(int samplesize, int numchannels, int samples_per_frame)
        {
            alac_file alac = new alac_file();
            alac.samplesize = samplesize;
            alac.numchannels = numchannels;
            alac.bytespersample = (samplesize / 8) * numchannels;
            alac.setinfo_max_samples_per_frame = samples_per_frame;
            alac.setinfo_rice_historymult = 40;
            alac.setinfo_rice_initialhistory = 10;
            alac.setinfo_rice_kmodifier = 14;
            // The buffers are fixed at samples_per_frame, which is why decode_frame rejects frames
            // announcing more samples.
            alac.predicterror_buffer_a = new int[samples_per_frame];
            alac.predicterror_buffer_b = new int[samples_per_frame];
            alac.outputsamples_buffer_a = new int[samples_per_frame];
            alac.outputsamples_buffer_b = new int[samples_per_frame];
            return alac;
        }

        /// <summary>
        /// After this the alac_file cannot decode, since decode_frame would index the null buffers.
        /// </summary>
        public static void alac_free(alac_file alac)
        {
            alac.predicterror_buffer_a = null;
            alac.predicterror_buffer_b = null;
            alac.outputsamples_buffer_a = null;
            alac.outputsamples_buffer_b = null;
        }

        /// <summary>
        /// Returns the frame's samples as interleaved little-endian 16-bit PCM.
        /// </summary>
        public static byte[] decode_frame(alac_file alac, byte[] inbuffer)
        {
            // Each frame starts at its own first bit; no reader position carries over between
            // frames.
            alac.input_buffer = inbuffer;
            alac.input_buffer_index = 0;
            alac.input_buffer_bitaccumulator = 0;

            int outputsamples = alac.setinfo_max_samples_per_frame;
            // Three bits hold the channel count minus one, so 1 means a stereo pair.
            int channels = readbits(alac, 3) + 1;

            // Two header fields, of 4 and 12 bits, are read past unused.
            readbits(alac, 4);
            readbits(alac, 12);
            int hassize = readbits(alac, 1);
            int wasted_bytes = readbits(alac, 2);
            int isnotcompressed = readbits(alac, 1);

            if (hassize != 0)
            {
                // A short frame states its own sample count, which must fit the buffers.
                outputsamples = (int)readbits32(alac);
                if (outputsamples > alac.setinfo_max_samples_per_frame)
                {
                    throw new ArgumentException("ALAC frame holds more samples than a frame may");
                }
            }

            // A channel pair carries one more bit per sample for the side channel.
            int readsamplesize = alac.samplesize - (wasted_bytes * 8) + channels - 1;
            // Both stay 0 for mono and uncompressed frames, so the output loop leaves those
            // samples unmixed; readsamplesize above is e.g. 16 - 0 + 2 - 1 = 17 for 16-bit stereo
            // without wasted bytes.
            int interlacing_shift = 0;
            int interlacing_leftweight = 0;

            if (isnotcompressed == 0)
            {
                if (channels == 2)
                {
                    interlacing_shift = readbits(alac, 8);
                    interlacing_leftweight = readbits(alac, 8);
                }
                else
                {
                    // Mono frames carry 16 bits here that are skipped.
                    readbits(alac, 16);
                }

                int[][] errors = { alac.predicterror_buffer_a, alac.predicterror_buffer_b };
                int[][] outputs = { alac.outputsamples_buffer_a, alac.outputsamples_buffer_b };
                int[] prediction_type = new int[channels];
                int[] prediction_quantitization = new int[channels];
                int[] ricemodifier = new int[channels];
                short[][] coefs = new short[channels][];

                // Every channel's predictor header precedes any residuals, so this loop must
                // finish before decoding starts.
                for (int c = 0; c < channels; c++)
                {
                    prediction_type[c] = readbits(alac, 4);
                    prediction_quantitization[c] = readbits(alac, 4);
                    ricemodifier[c] = readbits(alac, 3);
                    // A 5-bit count, 0 to 31, of signed 16-bit coefficients; the predictor treats
                    // 31 as a plain first-order delta.
                    coefs[c] = new short[readbits(alac, 5)];
                    for (int i = 0; i < coefs[c].Length; i++)
                    {
                        coefs[c][i] = (short)readbits(alac, 16);
                    }
                }

                for (int c = 0; c < channels; c++)
                {
                    // With ricemodifier 4 and mult 40 the channel's history mult is 4 * 40 / 4 =
                    // 40; the mask, (1 << 14) - 1 = 16383 here, limits only zero-run lengths.
                    basterdised_rice_decompress(alac, errors[c], outputsamples, readsamplesize,
                        alac.setinfo_rice_initialhistory, alac.setinfo_rice_kmodifier,
                        ricemodifier[c] * alac.setinfo_rice_historymult / 4,
                        (1 << alac.setinfo_rice_kmodifier) - 1);

                    // Residuals are consumed first, then only type 0, the adaptive FIR, is
                    // reconstructed.
                    if (prediction_type[c] != 0)
                    {
                        throw new ArgumentException("Unknown ALAC prediction type " + prediction_type[c]);
                    }

                    predictor_decompress_fir_adapt(errors[c], outputs[c], outputsamples, readsamplesize,
                        coefs[c], coefs[c].Length, prediction_quantitization[c]);
                }
            }
            else
            {
                // Raw samples alternate a then b, each samplesize bits wide.
                for (int i = 0; i < outputsamples; i++)
                {
                    alac.outputsamples_buffer_a[i] = sign_extend(readbits(alac, alac.samplesize), alac.samplesize);
                    if (channels == 2)
                    {
                        alac.outputsamples_buffer_b[i] = sign_extend(readbits(alac, alac.samplesize), alac.samplesize);
                    }
                }
            }

            // Two bytes per sample per channel; write_sample's index counts samples, not bytes.
            byte[] outbuffer = new byte[outputsamples * channels * 2];
            for (int i = 0; i < outputsamples; i++)
            {
                int left = alac.outputsamples_buffer_a[i];
                if (channels == 2)
                {
                    int right = alac.outputsamples_buffer_b[i];
                    // Example: left 100, right 20, weight 1, shift 1 gives right = 100 - (20 >> 1)
                    // = 90 and left = 90 + 20 = 110.
                    if (interlacing_leftweight != 0)
                    {
                        // Mid and side back to left and right.
                        int difference = right;
                        right = left - ((difference * interlacing_leftweight) >> interlacing_shift);
                        left = right + difference;
                    }
                    // Stereo sample i lands in sample slots 2i (left) and 2i + 1 (right).
                    write_sample(outbuffer, i * 2 + 1, right);
                    write_sample(outbuffer, i * 2, left);
                }
                else
                {
                    write_sample(outbuffer, i, left);
                }
            }

            return outbuffer;
        }

        /// <summary>
        /// Only the low 16 bits of sample are written, low byte first, at byte 2 * index.
        /// </summary>
        static void write_sample(byte[] outbuffer, int index, int sample)
        {
            outbuffer[index * 2] = (byte)sample;
            outbuffer[index * 2 + 1] = (byte)(sample >> 8);
        }

        /// <summary>
        /// Moves the low bits to the top and shifts back arithmetically: 0x1FFFF with 17 bits
        /// becomes -1.
        /// </summary>
        static int sign_extend(int value, int bits)
        {
            int shift = 32 - bits;
            return (value << shift) >> shift;
        }

        /// <summary>
        /// Reads up to 16 bits, most significant first.
        /// </summary>
        static int readbits_16(alac_file alac, int bits)
        {
            int result = 0;
            for (int i = 0; i < bits; i++)
            {
                result = (result << 1) | readbit(alac);
            }
            return result;
        }

        /// <summary>
        /// Wider reads take the first 16 bits as the high part: 24 bits are 16 bits shifted left by
        /// 8, then 8 more.
        /// </summary>
        static int readbits(alac_file alac, int bits)
        {
            int result = 0;
            if (bits > 16)
            {
                bits -= 16;
                result = readbits_16(alac, 16) << bits;
            }
            return result | readbits_16(alac, bits);
        }

        /// <summary>
        /// Same bit order as a 32-bit readbits, returned unsigned.
        /// </summary>
        static uint readbits32(alac_file alac)
        {
            return ((uint)readbits_16(alac, 16) << 16) | (uint)readbits_16(alac, 16);
        }

        /// <summary>
        /// Bits come most significant first; after the eighth the reader moves to the next byte,
        /// and reading past the end throws.
        /// </summary>
        static int readbit(alac_file alac)
        {
            if (alac.input_buffer_index >= alac.input_buffer.Length)
            {
                throw new ArgumentException("ALAC frame is truncated");
            }

            int bit = (alac.input_buffer[alac.input_buffer_index] >> (7 - alac.input_buffer_bitaccumulator)) & 1;
            alac.input_buffer_bitaccumulator++;
            if (alac.input_buffer_bitaccumulator == 8)
            {
                alac.input_buffer_bitaccumulator = 0;
                alac.input_buffer_index++;
            }
            return bit;
        }

        /// <summary>
        /// Steps back one bit, into the previous byte's lowest bit at a byte boundary;
        /// entropy_decode_value uses it to return a bit it read too many.
        /// </summary>
        static void unreadbit(alac_file alac)
        {
            if (alac.input_buffer_bitaccumulator == 0)
            {
                alac.input_buffer_bitaccumulator = 7;
                alac.input_buffer_index--;
            }
            else
            {
                alac.input_buffer_bitaccumulator--;
            }
        }

        /// <summary>
        /// Counts zero bits above the highest set bit: 3 gives 30 and 0 gives 32.
        /// </summary>
        static int count_leading_zeros(int input)
        {
            int bits = 0;
            uint value = (uint)input;
            while (bits < 32 && (value & 0x80000000u) == 0)
            {
                value <<= 1;
                bits++;
            }
            return bits;
        }

        /// <summary>
        /// One Rice-coded value: up to eight 1 bits give the quotient, then k bits the remainder;
        /// nine 1 bits escape to a raw value of readsamplesize bits.
        /// </summary>
        static int entropy_decode_value(alac_file alac, int readsamplesize, int k, int rice_kmodifier_mask)
        {
            // x counts 1 bits, the unary quotient; the loop consumes the ending 0 bit, or stops
            // after nine 1 bits.
            int x = 0;
            while (x <= RICE_THRESHOLD && readbit(alac) != 0)
            {
                x++;
            }

            if (x > RICE_THRESHOLD)
            {
                // Escape: a raw value of readsamplesize bits.
                x = readbits(alac, readsamplesize);
                if (readsamplesize < 32)
                {
                    x &= (int)(0xFFFFFFFFu >> (32 - readsamplesize));
                }
            }
            else if (k != 1)
            {
                // The value is quotient * (2^k - 1) plus remainder - 1 when the remainder exceeds
                // 1; otherwise the last bit belongs to the next value and is put back. Example k =
                // 3, x = 2, bits 101: 2 * 7 + 4 = 18. With k equal to 1 the quotient alone is the
                // value.
                int extrabits = readbits(alac, k);
                x = (x << k) - x;
                if (extrabits > 1)
                {
                    x += extrabits - 1;
                }
                else
                {
                    unreadbit(alac);
                }
            }

            return x & rice_kmodifier_mask;
        }

        static void basterdised_rice_decompress(alac_file alac, int[] output_buffer, int output_size, int readsamplesize,
            int rice_initialhistory, int rice_kmodifier, int rice_historymult, int rice_kmodifier_mask)
        {
            int history = rice_initialhistory;
            int sign_modifier = 0;

            for (int output_count = 0; output_count < output_size; output_count++)
            {
                // This works out to floor(log2((history >> 9) + 3)), capped at rice_kmodifier:
                // history 10 with modifier 14 gives 31 - 14 - 30 = -13, then -13 + 14 = 1.
                int k = 31 - rice_kmodifier - count_leading_zeros((history >> 9) + 3);
                if (k < 0)
                {
                    k += rice_kmodifier;
                }
                else
                {
                    k = rice_kmodifier;
                }

                int decoded_value = entropy_decode_value(alac, readsamplesize, k, unchecked((int)0xFFFFFFFF));
                // sign_modifier adds 1 to the first value after a zero run.
                decoded_value += sign_modifier;

                // The sign is in the lowest bit.
                int final_value = (decoded_value + 1) / 2;
                // Mapping of decoded to signed: 0 to 0, 1 to -1, 2 to 1, 3 to -2, 4 to 2.
                if ((decoded_value & 1) != 0)
                {
                    final_value = -final_value;
                }
                output_buffer[output_count] = final_value;

                sign_modifier = 0;
                // A running average: adds value times mult and decays by mult / 512 of itself,
                // e.g. 10 + 4 * 40 - (400 >> 9) = 170.
                history += decoded_value * rice_historymult - ((history * rice_historymult) >> 9);
                if (decoded_value > 0xFFFF)
                {
                    history = 0xFFFF;
                }

                // A low history announces a run of zero residuals.
                if (history < 128 && output_count + 1 < output_size)
                {
                    sign_modifier = 1;
                    // Run-length k from history; at history 0 it is 32 + 0 - 24 = 8.
                    k = count_leading_zeros(history) + ((history + 16) >> 6) - 24;

                    int block_size = entropy_decode_value(alac, 16, k, rice_kmodifier_mask);
                    if (block_size > 0)
                    {
                        if (output_count + 1 + block_size > output_size)
                        {
                            throw new ArgumentException("ALAC zero run passes the end of the frame");
                        }
                        // The run is filled with zero residuals and output_count skips over it,
                        // the loop increment then moving past the run.
                        Array.Clear(output_buffer, output_count + 1, block_size);
                        output_count += block_size;
                    }

                    if (block_size > 0xFFFF)
                    {
                        sign_modifier = 0;
                    }
                    // History restarts from 0 after any run check, whether or not a run followed.
                    history = 0;
                }
            }
        }

        static void predictor_decompress_fir_adapt(int[] error_buffer, int[] buffer_out, int output_size, int readsamplesize,
            short[] predictor_coef_table, int predictor_coef_num, int predictor_quantitization)
        {
            if (output_size == 0)
            {
                return;
            }

            // The first sample is its residual unchanged.
            buffer_out[0] = error_buffer[0];

            if (predictor_coef_num == 0)
            {
                // Without coefficients the residuals are the samples.
                Array.Copy(error_buffer, 1, buffer_out, 1, output_size - 1);
                return;
            }

            // Each sample is the previous one plus its residual, wrapped to readsamplesize bits.
            if (predictor_coef_num == 0x1F)
            {
                for (int i = 0; i < output_size - 1; i++)
                {
                    buffer_out[i + 1] = sign_extend(buffer_out[i] + error_buffer[i + 1], readsamplesize);
                }
                return;
            }

            // Warm-up samples are plain deltas.
            for (int i = 0; i < predictor_coef_num && i + 1 < output_size; i++)
            {
                buffer_out[i + 1] = sign_extend(buffer_out[i] + error_buffer[i + 1], readsamplesize);
            }

            // base_index is the oldest sample of the window that predicts sample i = base_index +
            // predictor_coef_num + 1.
            int base_index = 0;
            for (int i = predictor_coef_num + 1; i < output_size; i++)
            {
                int error_val = error_buffer[i];
                int sum = 0;
                for (int j = 0; j < predictor_coef_num; j++)
                {
                    // Differences from the oldest sample are weighted; coefficient 0 pairs with
                    // the newest sample, i - 1.
                    sum += (buffer_out[base_index + predictor_coef_num - j] - buffer_out[base_index]) * predictor_coef_table[j];
                }

                // Rounds sum / 2^quantitization: quantitization 9 and sum 1000 give (256 + 1000)
                // >> 9 = 2.
                int outval = (1 << (predictor_quantitization - 1)) + sum;
                outval >>= predictor_quantitization;
                outval = outval + buffer_out[base_index] + error_val;
                buffer_out[base_index + predictor_coef_num + 1] = sign_extend(outval, readsamplesize);

                // The coefficients adapt as the encoder's did, against the sign of the error.
                int error_sign = Math.Sign(error_val);
                int predictor_num = predictor_coef_num - 1;
                // From the last coefficient back, each is nudged by one against the sign of its
                // difference while the remaining error keeps its first sign; each step removes the
                // scaled difference times its position, 1, 2, 3 and so on.
                while (predictor_num >= 0 && error_sign != 0 && Math.Sign(error_val) == error_sign)
                {
                    int val = buffer_out[base_index] - buffer_out[base_index + predictor_coef_num - predictor_num];
                    int sign = error_sign * Math.Sign(val);
                    predictor_coef_table[predictor_num] -= (short)sign;
                    val *= sign;
                    error_val -= (val >> predictor_quantitization) * (predictor_coef_num - predictor_num);
                    predictor_num--;
                }

                // The window slides by one sample.
                base_index++;
            }
        }
    }
}
