/* Stand-in for the maker's driver BRAVETO0224ADM.dll and the BRAVETO-0224ADM behind it, neither of
 * which can be had here. It simulates one device, serial number "0100", so that ADM24Driver runs as
 * it is: CH1 gives a 1 kHz sine of 0.5 V on a 0.2 V DC level, CH2 a 2 kHz sine of 0.3 V, sampled at
 * the internal clock's rate / (ClkDiv + 1) as real time passes from Smpl_Start. Not simulated: the
 * filter, sync, window and digital triggers, and Level2 (dead zone).
 * The tests' build (tests/BRAVETO-0224ADM_WaveViewer.Tests.csproj) makes it libBRAVETO0224ADM.dll.so. */
#include <math.h>
#include <stdint.h>
#include <string.h>
#include <time.h>

#define SERIAL_NUMBER "0100"
#define TRG_UP 0    /* TriggerSelect.AnUpEdge */
#define TRG_DOWN 1  /* TriggerSelect.AnDwnEdge */
#define TRG_SOFT 6  /* TriggerSelect.Soft */

static const double clockHz[16] = {512000, 256000, 128000, 64000, 400000, 200000, 100000, 50000,
                                   352865, 176432, 88216.2, 44108.1, 384000, 192000, 96000, 48000};
static const double gainRate[3] = {1, 3, 10};

static int connected, running, triggered;
static uint8_t sens[2], couple[2], gain[2], clockSel = 5, trgSelect, trgCh, sampleChSel;
static uint32_t clockDiv, preTrgLen;
static int32_t trgLevel;
static double startTime;
static int64_t scanned, triggerAt, readCount[2];

static double now(void) {
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec + ts.tv_nsec * 1e-9;
}

static double rate(void) {
    return clockHz[clockSel] / (clockDiv + 1);
}

static int64_t acquired(void) {
    return (int64_t)((now() - startTime) * rate());
}

// sample n of a channel as its input is set, in 24-bit codes (2^23 = 1.2 V)
static int32_t code(int ch, int64_t n) {
    double t = n / rate();
    double v = ch == 0 ? 0.5 * sin(2 * M_PI * 1000 * t) + (couple[0] ? 0 : 0.2) : 0.3 * sin(2 * M_PI * 2000 * t);
    double c = round(v * gainRate[gain[ch]] / (sens[ch] ? 10 : 1) / 1.2 * 8388608.0);
    return c > 8388607 ? 8388607 : (c < -8388608 ? -8388608 : (int32_t)c);
}

// looks for the first trigger point among the samples acquired since the last look
static void update(void) {
    if (!running || triggered || trgSelect == TRG_SOFT)
        return;
    for (int64_t n = scanned, end = acquired(); n < end; n++) {
        int32_t before = code(trgCh, n - 1), at = code(trgCh, n);
        if (trgSelect == TRG_UP ? (before < trgLevel && at >= trgLevel) : (before >= trgLevel && at < trgLevel)) {
            triggered = 1;
            triggerAt = n;
            return;
        }
        scanned = n + 1;
    }
}

// samples of a channel that are recorded and not yet read
static int64_t ready(int ch) {
    if (!running || !triggered || sampleChSel == 2 - ch)
        return 0;
    int64_t n = acquired() - (triggerAt - preTrgLen) - readCount[ch];
    return n > 0 ? n : 0;
}

static uint32_t check(const char *sn) {
    return connected && strcmp(sn, SERIAL_NUMBER) == 0 ? 0 : 5;
}

uint32_t BRAVETO0224ADM_Connect(const char *sn) {
    if (strcmp(sn, SERIAL_NUMBER) != 0)
        return 4;
    if (connected)
        return 7;
    connected = 1;
    return 0;
}

uint32_t BRAVETO0224ADM_DisConnect(const char *sn) {
    if (check(sn))
        return 5;
    connected = running = 0;
    return 0;
}

uint32_t BRAVETO0224ADM_SyncMode(const char *sn, uint8_t mode) {
    return check(sn);
}

uint32_t BRAVETO0224ADM_SyncAdj(const char *sn, uint8_t com) {
    return check(sn);
}

uint32_t BRAVETO0224ADM_Ad_IntClock(const char *sn, uint8_t sel, uint32_t clkDiv, uint8_t filter) {
    if (check(sn))
        return 5;
    if (running)
        return 8;
    if (sel > 15 || clkDiv > 127)
        return 1;
    clockSel = sel;
    clockDiv = clkDiv;
    return 0;
}

uint32_t BRAVETO0224ADM_Ad_Input(const char *sn, uint8_t ch, uint8_t s, uint8_t c, uint8_t g) {
    if (check(sn))
        return 5;
    if (ch > 1 || s > 1 || c > 1 || g > 2)
        return 1;
    sens[ch] = s;
    couple[ch] = c;
    gain[ch] = g;
    return 0;
}

uint32_t BRAVETO0224ADM_Ad_InputChk(const char *sn, uint8_t ch, uint8_t *s, uint8_t *c, uint8_t *g) {
    if (check(sn))
        return 5;
    if (ch > 1)
        return 1;
    *s = sens[ch];
    *c = couple[ch];
    *g = gain[ch];
    return 0;
}

uint32_t BRAVETO0224ADM_Smpl_TrgLevel(const char *sn, uint8_t select, uint8_t ainSel, int32_t level1, int32_t level2) {
    if (check(sn))
        return 5;
    if (running)
        return 8;
    if ((select != TRG_UP && select != TRG_DOWN && select != TRG_SOFT) || ainSel > 1)
        return 1;
    trgSelect = select;
    trgCh = ainSel;
    trgLevel = level1;
    return 0;
}

uint32_t BRAVETO0224ADM_Smpl_Start(const char *sn, uint32_t preTrg, uint8_t chSel) {
    if (check(sn))
        return 5;
    if (running)
        return 8;
    if (chSel > 2)
        return 1;
    running = 1;
    triggered = 0;
    preTrgLen = preTrg;
    sampleChSel = chSel;
    scanned = preTrg > 0 ? preTrg : 1;  // the record starts PreTrgLen samples before the trigger point
    readCount[0] = readCount[1] = 0;
    startTime = now();
    return 0;
}

uint32_t BRAVETO0224ADM_Smpl_Stop(const char *sn) {
    if (check(sn))
        return 5;
    running = 0;
    return 0;
}

uint32_t BRAVETO0224ADM_Smpl_SoftTrigger(const char *sn) {
    if (check(sn))
        return 5;
    if (!running)
        return 1;
    if (!triggered) {
        int64_t n = acquired();
        triggered = 1;
        triggerAt = n > preTrgLen ? n : preTrgLen;
    }
    return 0;
}

uint32_t BRAVETO0224ADM_Smpl_Status(const char *sn, uint8_t ch, uint8_t *status, uint32_t *dataLen) {
    if (check(sn))
        return 5;
    if (ch > 1)
        return 1;
    update();
    *status = !running ? 0 : (triggered ? 3 : 1);
    *dataLen = (uint32_t)ready(ch);
    return 0;
}

uint32_t BRAVETO0224ADM_Smpl_Data(const char *sn, uint8_t ch, int32_t *data, uint32_t *dataLen) {
    if (check(sn))
        return 5;
    if (ch > 1)
        return 1;
    update();
    int64_t n = ready(ch);
    if (n > *dataLen)
        n = *dataLen;
    for (int64_t i = 0; i < n; i++)
        data[i] = code(ch, triggerAt - preTrgLen + readCount[ch] + i);
    readCount[ch] += n;
    *dataLen = (uint32_t)n;
    return 0;
}
