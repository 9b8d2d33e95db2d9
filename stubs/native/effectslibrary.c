/* Stand-in for EffectsLibrary.dll, the outside native 10-band equalizer that Native4FXEffect
 * loads. It exports main_4fx with the descriptor and calls Native4FXEffect declares, and does a
 * real 10-band peaking EQ at 44.1 kHz: parameter 0.5 is flat, 0 and 1 are -12 and +12 dB. */
#include <math.h>
#include <stdint.h>
#include <string.h>

#define BANDS 10
#define CHANNELS 2
#define SAMPLE_RATE 44100.0

enum { CMD_SET_PRESET = 2, CMD_GET_PRESET = 3, CMD_GET_PRESET_NAME = 5 };

struct effect4fx {
	int magic;
	int version;
	const char *uid;
	int flags;
	int num_presets;
	int num_params;
	int num_inputs;
	int num_outputs;
	void *plugin_data;
	int reserved;
	int (*dispatcher)(struct effect4fx *, int, int, int, unsigned char *, float);
	void (*process)(struct effect4fx *, float **, float **, int);
	void (*reset)(struct effect4fx *);
	void (*set_parameter)(struct effect4fx *, int, float);
	float (*get_parameter)(struct effect4fx *, int);
};

struct biquad { double b0, b1, b2, a1, a2; };

static const double band_hz[BANDS] = { 31, 62, 125, 250, 500, 1000, 2000, 4000, 8000, 16000 };

static const struct { const char *name; float params[BANDS]; } presets[] = {
	{ "Flat",         { .5f, .5f, .5f, .5f, .5f, .5f, .5f, .5f, .5f, .5f } },
	{ "Bass Boost",   { .8f, .75f, .7f, .6f, .5f, .5f, .5f, .5f, .5f, .5f } },
	{ "Treble Boost", { .5f, .5f, .5f, .5f, .5f, .55f, .6f, .7f, .75f, .8f } },
	{ "Vocal",        { .4f, .4f, .45f, .55f, .65f, .65f, .6f, .5f, .45f, .4f } },
	{ "Loudness",     { .75f, .7f, .6f, .5f, .45f, .45f, .5f, .6f, .7f, .7f } },
};
#define NUM_PRESETS ((int)(sizeof presets / sizeof presets[0]))

static float params[BANDS];
static int current_preset;
static struct biquad filters[BANDS];
static double state[CHANNELS][BANDS][2];

/* RBJ peaking filter for one band. */
static void design(int band)
{
	double gain_db = (params[band] - 0.5) * 24.0;
	double a = pow(10.0, gain_db / 40.0);
	double w0 = 2.0 * M_PI * band_hz[band] / SAMPLE_RATE;
	double alpha = sin(w0) / (2.0 * 1.41);
	double a0 = 1.0 + alpha / a;
	filters[band].b0 = (1.0 + alpha * a) / a0;
	filters[band].b1 = -2.0 * cos(w0) / a0;
	filters[band].b2 = (1.0 - alpha * a) / a0;
	filters[band].a1 = -2.0 * cos(w0) / a0;
	filters[band].a2 = (1.0 - alpha / a) / a0;
}

static void set_parameter(struct effect4fx *fx, int index, float value)
{
	(void)fx;
	if (index < 0 || index >= BANDS)
		return;
	params[index] = value < 0 ? 0 : value > 1 ? 1 : value;
	design(index);
}

static float get_parameter(struct effect4fx *fx, int index)
{
	(void)fx;
	return index >= 0 && index < BANDS ? params[index] : 0;
}

static void reset(struct effect4fx *fx)
{
	(void)fx;
	memset(state, 0, sizeof state);
}

static void process(struct effect4fx *fx, float **inputs, float **outputs, int frames)
{
	(void)fx;
	for (int c = 0; c < CHANNELS; c++) {
		for (int i = 0; i < frames; i++) {
			double x = inputs[c][i];
			/* Transposed direct form II, one stage per band. */
			for (int b = 0; b < BANDS; b++) {
				double *s = state[c][b];
				double y = filters[b].b0 * x + s[0];
				s[0] = filters[b].b1 * x - filters[b].a1 * y + s[1];
				s[1] = filters[b].b2 * x - filters[b].a2 * y;
				x = y;
			}
			outputs[c][i] = (float)x;
		}
	}
}

static int dispatcher(struct effect4fx *fx, int command, int index, int value, unsigned char *ptr, float fvalue)
{
	(void)value;
	(void)fvalue;
	switch (command) {
	case CMD_SET_PRESET:
		if (index < 0 || index >= NUM_PRESETS)
			return 0;
		current_preset = index;
		for (int b = 0; b < BANDS; b++)
			set_parameter(fx, b, presets[index].params[b]);
		return 1;
	case CMD_GET_PRESET:
		/* The preset that the bands now hold, as after a reset or a restore of saved values;
		 * else the one set last. */
		for (int p = 0; p < NUM_PRESETS; p++)
			if (memcmp(params, presets[p].params, sizeof params) == 0)
				return p;
		return current_preset;
	case CMD_GET_PRESET_NAME:
		if (index < 0 || index >= NUM_PRESETS || ptr == NULL)
			return 0;
		strncpy((char *)ptr, presets[index].name, 255);
		ptr[255] = 0;
		return 1;
	}
	return 0;
}

static struct effect4fx descriptor = {
	0x34667821, 1, "symeza.eq10", 0, NUM_PRESETS, BANDS, CHANNELS, CHANNELS, NULL, 0,
	dispatcher, process, reset, set_parameter, get_parameter
};

struct effect4fx *main_4fx(void)
{
	for (int b = 0; b < BANDS; b++)
		set_parameter(&descriptor, b, 0.5f);
	reset(&descriptor);
	return &descriptor;
}
