/*
 * Stand-in for the native fusion library BSXLibrary3x.dll, which can't be had here: it exports the
 * entry points the plug-in's UnmanagedLibrary calls, with the structures of BSXDataStructures.cs,
 * and works out every output from the samples and settings it was given. Its algorithms are
 * plain ones (scaling, low-pass filters, tilt-compensated compass, gyro integration with accel
 * correction, threshold detectors), not those of the real library.
 *
 * Units: raw counts are taken as full-scale signed counts. Accel: 2^(bits-1) counts per range,
 * range 2/4/8/16 g from SetAccelRange 0..3, bits from the accel spec (second byte, else 16).
 * Mag: 16 counts per uT. Gyro: 2^(bits-1) counts per 2000 deg/s, bits from the gyro spec.
 * Working mode bits: 0x1 takes accel, 0x4 takes mag, 0x10 takes gyro (0 is sleep).
 *
 * Built with: gcc -shared -fPIC -O2 -o BSXLibrary3x.dll stubs/BSXLibrary3x.c -lm
 */
#include <math.h>
#include <stdint.h>
#include <string.h>

#ifdef _WIN32
#define API __declspec(dllexport)
#else
#define API __attribute__((visibility("default")))
#endif

#define GRAVITY 9.80665f
#define DEG (180.0f / 3.14159265f)
#define MODE_ACCEL 0x1u
#define MODE_MAG 0x4u
#define MODE_GYRO 0x10u

/* Structures laid out as BsxDataStructures (sequential, natural alignment). */
typedef struct { int32_t DataX, DataY, DataZ; } AxesData;
typedef struct { float DataX, DataY, DataZ; } AxesDataInFloat;
typedef struct { float DataW, DataX, DataY, DataZ; } QuaternionInFloat;
typedef struct { float Heading, Pitch, Roll, Yaw3D; } EulerInFloat;
typedef struct { AxesData data; uint32_t time_stamp; } SensorData;
typedef struct { SensorData accel, mag, gyro; } LibraryInput;
typedef struct { uint32_t opMode; } WorkingModes;
typedef struct { int16_t Major, Minor, MajorbugFix, MinorbugFix; } LibraryVersion;
typedef struct { AxesDataInFloat DataOne, DataTwo, DataThree; } SicMatrix;
typedef struct
{
    uint8_t *accelspec, *magspec, *gyrospec, *usecase;
    uint8_t accelspec_status, magspec_status, gyrospec_status, usecase_status;
} InitParam;

typedef struct { float x, y, z; } Vec;

/* Settings: kept across ResetBsx. */
static struct
{
    uint32_t mode;
    uint8_t usecaseMode;
    int16_t accelRange, accelRate, magRate;
    int accelBits, gyroBits;
    SicMatrix sic;
    float faceUp, faceDown;
    uint8_t headingSensitivity, correctionSpeed, filterMode, calibSensitivity, calibSpeed, autoRecMode;
    uint8_t stepOpmode;
    uint16_t sigOpmode;
} cfg = { 0, 0, 0, 0, 0, 16, 16, { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } }, 45, 45, 1, 1, 1, 1, 1, 1, 0, 0 };

/* State: what has been seen since the last reset. */
static struct
{
    int haveAccel, haveMag, haveGyro, imuStarted;
    Vec accel, mag, magSi, gyro, accelF, magF, gyroF, gravity, linear;
    float qImu[4], qOrient[4];
    EulerInFloat euler;
    uint32_t gyroTime, stepTime;
    unsigned accelStill, gyroStill, motion;
    uint8_t magFaces, flip, stepNow, stepArmed;
    uint64_t steps;
    uint16_t sigStatus;
} st;

static Vec vec(const AxesData *d, float scale) { Vec v = { d->DataX * scale, d->DataY * scale, d->DataZ * scale }; return v; }
static float norm(Vec v) { return sqrtf(v.x * v.x + v.y * v.y + v.z * v.z); }
static Vec scaled(Vec v, float k) { Vec r = { v.x * k, v.y * k, v.z * k }; return r; }
static Vec cross(Vec a, Vec b) { Vec r = { a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x }; return r; }
static void put(AxesDataInFloat *out, Vec v) { if (out) { out->DataX = v.x; out->DataY = v.y; out->DataZ = v.z; } }
static void putQuat(QuaternionInFloat *out, const float *q) { if (out) { out->DataW = q[0]; out->DataX = q[1]; out->DataY = q[2]; out->DataZ = q[3]; } }
static uint8_t min3(unsigned v) { return (uint8_t)(v > 3 ? 3 : v); }

/* One low-pass step; the first sample sets the filter. */
static void lowPass(Vec *f, Vec v, float k, int first)
{
    if (first) { *f = v; return; }
    f->x += k * (v.x - f->x); f->y += k * (v.y - f->y); f->z += k * (v.z - f->z);
}

static void normalizeQuat(float *q)
{
    float n = sqrtf(q[0] * q[0] + q[1] * q[1] + q[2] * q[2] + q[3] * q[3]);
    int i;
    for (i = 0; i < 4; i++) q[i] = n > 0 ? q[i] / n : (i == 0);
    if (q[0] < 0) for (i = 0; i < 4; i++) q[i] = -q[i];
}

/* Rotation matrix (device to world, world x east, y north, z up) of a quaternion. */
static void matrixFromQuat(const float *q, float r[3][3])
{
    float w = q[0], x = q[1], y = q[2], z = q[3];
    r[0][0] = 1 - 2 * (y * y + z * z); r[0][1] = 2 * (x * y - w * z); r[0][2] = 2 * (x * z + w * y);
    r[1][0] = 2 * (x * y + w * z); r[1][1] = 1 - 2 * (x * x + z * z); r[1][2] = 2 * (y * z - w * x);
    r[2][0] = 2 * (x * z - w * y); r[2][1] = 2 * (y * z + w * x); r[2][2] = 1 - 2 * (x * x + y * y);
}

static void quatFromMatrix(float r[3][3], float *q)
{
    float t = r[0][0] + r[1][1] + r[2][2], s;
    if (t > 0)
    {
        s = 2 * sqrtf(1 + t);
        q[0] = s / 4; q[1] = (r[2][1] - r[1][2]) / s; q[2] = (r[0][2] - r[2][0]) / s; q[3] = (r[1][0] - r[0][1]) / s;
    }
    else if (r[0][0] > r[1][1] && r[0][0] > r[2][2])
    {
        s = 2 * sqrtf(1 + r[0][0] - r[1][1] - r[2][2]);
        q[0] = (r[2][1] - r[1][2]) / s; q[1] = s / 4; q[2] = (r[0][1] + r[1][0]) / s; q[3] = (r[0][2] + r[2][0]) / s;
    }
    else if (r[1][1] > r[2][2])
    {
        s = 2 * sqrtf(1 + r[1][1] - r[0][0] - r[2][2]);
        q[0] = (r[0][2] - r[2][0]) / s; q[1] = (r[0][1] + r[1][0]) / s; q[2] = s / 4; q[3] = (r[1][2] + r[2][1]) / s;
    }
    else
    {
        s = 2 * sqrtf(1 + r[2][2] - r[0][0] - r[1][1]);
        q[0] = (r[1][0] - r[0][1]) / s; q[1] = (r[0][2] + r[2][0]) / s; q[2] = (r[1][2] + r[2][1]) / s; q[3] = s / 4;
    }
    normalizeQuat(q);
}

/* Tilt only: the rotation that turns the measured up direction onto world z (yaw 0). */
static void tiltQuat(Vec up, float *q)
{
    if (up.z < -0.9999f) { q[0] = 0; q[1] = 1; q[2] = 0; q[3] = 0; return; }
    q[0] = 1 + up.z; q[1] = up.y; q[2] = -up.x; q[3] = 0;
    normalizeQuat(q);
}

/* Integrates the gyro over dt seconds, pulling the tilt towards the accel (complementary filter). */
static void integrateGyro(float dt)
{
    float *q = st.qImu, r[3][3], gain = 0.5f + 0.5f * cfg.correctionSpeed, h[4];
    Vec w = scaled(st.gyro, 1 / DEG);
    if (st.haveAccel && norm(st.accel) > 0)
    {
        matrixFromQuat(q, r);
        Vec predicted = { r[2][0], r[2][1], r[2][2] };
        Vec error = cross(scaled(st.accel, 1 / norm(st.accel)), predicted);
        w.x += gain * error.x; w.y += gain * error.y; w.z += gain * error.z;
    }
    w = scaled(w, dt / 2);
    h[0] = q[0] - q[1] * w.x - q[2] * w.y - q[3] * w.z;
    h[1] = q[1] + q[0] * w.x + q[2] * w.z - q[3] * w.y;
    h[2] = q[2] + q[0] * w.y - q[1] * w.z + q[3] * w.x;
    h[3] = q[3] + q[0] * w.z + q[1] * w.y - q[2] * w.x;
    memcpy(q, h, sizeof h);
    normalizeQuat(q);
}

/* Orientation from accel and mag (tilt-compensated compass); without a usable mag, from the IMU quaternion. */
static void updateOrientation(void)
{
    float r[3][3];
    Vec up = scaled(st.accel, 1 / norm(st.accel)), east = cross(st.magSi, up), north;
    if ((cfg.mode & MODE_MAG) && st.haveMag && norm(east) > 0.1f)
    {
        east = scaled(east, 1 / norm(east));
        north = cross(up, east);
        r[0][0] = east.x; r[0][1] = east.y; r[0][2] = east.z;
        r[1][0] = north.x; r[1][1] = north.y; r[1][2] = north.z;
        r[2][0] = up.x; r[2][1] = up.y; r[2][2] = up.z;
        quatFromMatrix(r, st.qOrient);
    }
    else
    {
        memcpy(st.qOrient, st.qImu, sizeof st.qOrient);
    }
    matrixFromQuat(st.qOrient, r);
    st.euler.Heading = atan2f(r[0][1], r[1][1]) * DEG;
    if (st.euler.Heading < 0) st.euler.Heading += 360;
    st.euler.Pitch = asinf(fmaxf(-1, fminf(1, -r[2][1]))) * DEG;
    st.euler.Roll = atan2f(-r[2][0], r[2][2]) * DEG;
    st.euler.Yaw3D = st.euler.Heading;
}

/* Gravity, step, significant motion, flip and accel calibration from one accel sample. */
static void accelSample(const SensorData *s)
{
    float scale = (float)(2 << cfg.accelRange) * GRAVITY / (float)(1 << (cfg.accelBits - 1));
    float k = 1.0f / (2 + cfg.filterMode), n, tilt;
    st.accel = vec(&s->data, scale);
    lowPass(&st.accelF, st.accel, k, !st.haveAccel);
    lowPass(&st.gravity, st.accel, 0.1f, !st.haveAccel);
    st.linear.x = st.accel.x - st.gravity.x; st.linear.y = st.accel.y - st.gravity.y; st.linear.z = st.accel.z - st.gravity.z;
    st.haveAccel = 1;

    n = norm(st.accel);
    if (fabsf(n - GRAVITY) < 0.5f) st.accelStill++;
    if (cfg.sigOpmode && fabsf(n - GRAVITY) > 1.5f && ++st.motion >= 10) st.sigStatus = 1;
    if (n < GRAVITY + 0.5f) st.stepArmed = 1;
    if (cfg.stepOpmode && st.stepArmed && n > GRAVITY + 2.0f && (st.steps == 0 || s->time_stamp - st.stepTime >= 250000u))
    {
        st.steps++; st.stepNow = 1; st.stepArmed = 0; st.stepTime = s->time_stamp;
    }

    tilt = n > 0 ? acosf(fmaxf(-1, fminf(1, st.accel.z / n))) * DEG : 90;
    st.flip = tilt <= cfg.faceUp ? 1 : (tilt >= 180 - cfg.faceDown ? 2 : 0);
}

static void magSample(const SensorData *s)
{
    const SicMatrix *m = &cfg.sic;
    Vec v = vec(&s->data, 1.0f / 16), u;
    st.mag = v;
    st.magSi.x = m->DataOne.DataX * v.x + m->DataOne.DataY * v.y + m->DataOne.DataZ * v.z;
    st.magSi.y = m->DataTwo.DataX * v.x + m->DataTwo.DataY * v.y + m->DataTwo.DataZ * v.z;
    st.magSi.z = m->DataThree.DataX * v.x + m->DataThree.DataY * v.y + m->DataThree.DataZ * v.z;
    lowPass(&st.magF, st.magSi, 1.0f / (2 + cfg.filterMode), !st.haveMag);
    st.haveMag = 1;

    /* Each of the six axis directions the field has pointed along counts towards calibration. */
    u = scaled(st.magSi, norm(st.magSi) > 0 ? 1 / norm(st.magSi) : 0);
    st.magFaces |= (u.x > 0.7f) | (u.x < -0.7f) << 1 | (u.y > 0.7f) << 2 | (u.y < -0.7f) << 3 | (u.z > 0.7f) << 4 | (u.z < -0.7f) << 5;
}

static void gyroSample(const SensorData *s)
{
    float dt = (s->time_stamp - st.gyroTime) * 1e-6f;
    st.gyro = vec(&s->data, 2000.0f / (float)(1 << (cfg.gyroBits - 1)));
    lowPass(&st.gyroF, st.gyro, 1.0f / (2 + cfg.filterMode), !st.haveGyro);
    if (norm(st.gyro) < 2.0f) st.gyroStill++;
    if (st.imuStarted && st.haveGyro && dt > 0 && dt < 1) integrateGyro(dt);
    st.gyroTime = s->time_stamp;
    st.haveGyro = 1;
}

static int isZero(const AxesData *d) { return d->DataX == 0 && d->DataY == 0 && d->DataZ == 0; }
static int magBits(uint8_t faces) { int c = 0; for (; faces; faces >>= 1) c += faces & 1; return c; }

/* Library control */

API void BsxInit(InitParam *p)
{
    if (!p) return;
    p->accelspec_status = p->accelspec != 0;
    p->magspec_status = p->magspec != 0;
    p->gyrospec_status = p->gyrospec != 0;
    p->usecase_status = p->usecase != 0;
    if (p->accelspec && p->accelspec[1] >= 8 && p->accelspec[1] <= 16) cfg.accelBits = p->accelspec[1];
    if (p->gyrospec && p->gyrospec[1] >= 8 && p->gyrospec[1] <= 16) cfg.gyroBits = p->gyrospec[1];
    if (p->usecase) cfg.usecaseMode = p->usecase[0];
    memset(&st, 0, sizeof st);
}

API void GetBsxVersion(LibraryVersion *v) { if (v) { v->Major = 1; v->Minor = 0; v->MajorbugFix = 0; v->MinorbugFix = 0; } }
API void SetBsxUsecaseConfig(uint8_t *usecase) { if (usecase) cfg.usecaseMode = usecase[0]; }
API void SetBsxWorkingMode(WorkingModes *m) { if (m) cfg.mode = m->opMode; }

API void DoStep(LibraryInput *in)
{
    if (!in) return;
    st.stepNow = 0;
    if ((cfg.mode & MODE_ACCEL) && !isZero(&in->accel.data)) accelSample(&in->accel);
    if ((cfg.mode & MODE_MAG) && !isZero(&in->mag.data)) magSample(&in->mag);
    if (cfg.mode & MODE_GYRO) gyroSample(&in->gyro);
    if (!st.haveAccel || norm(st.accel) == 0) return;
    if (!st.imuStarted || !(cfg.mode & MODE_GYRO)) tiltQuat(scaled(st.accel, 1 / norm(st.accel)), st.qImu);
    st.imuStarted = 1;
    updateOrientation();
}

API void ResetBsx(void) { memset(&st, 0, sizeof st); }
API void ResetAccelCalibration(void) { st.accelStill = 0; }
API void ResetMagCalibration(void) { st.magFaces = 0; }
API void ResetGyroCalibration(void) { st.gyroStill = 0; }

/* Sensor outputs */

API void GetAccelRawData(AxesDataInFloat *d) { put(d, st.accel); }
API void GetMagRawData(AxesDataInFloat *d) { put(d, st.mag); }
API void GetGyroRawDataDps(AxesDataInFloat *d) { put(d, st.gyro); }
API void GetGyroRawDataRps(AxesDataInFloat *d) { put(d, scaled(st.gyro, 1 / DEG)); }
API void GetAccelCorrectedData(AxesDataInFloat *d) { put(d, st.accel); }
API void GetMagCorrectedData(AxesDataInFloat *d) { put(d, st.magSi); }
API void GetMagSoftironCorrectedData(AxesDataInFloat *d) { put(d, st.magSi); }
API void GetGyroCorrectedDpsData(AxesDataInFloat *d) { put(d, st.gyro); }
API void GetGyroCorrectedRpsData(AxesDataInFloat *d) { put(d, scaled(st.gyro, 1 / DEG)); }
API void GetAccelFilteredData1(AxesDataInFloat *d) { put(d, st.accelF); }
API void GetMagFilteredData1(AxesDataInFloat *d) { put(d, st.magF); }
API void GetGyroFilteredData1Dps(AxesDataInFloat *d) { put(d, st.gyroF); }
API void GetGyroFilteredData1Rps(AxesDataInFloat *d) { put(d, scaled(st.gyroF, 1 / DEG)); }
API void GetGravity(AxesDataInFloat *d) { put(d, st.gravity); }
API void GetLinearAccel(AxesDataInFloat *d) { put(d, st.linear); }

/* Orientation and calibration */

API void GetOrientationDataEulerDegree(EulerInFloat *e) { if (e) *e = st.euler; }
API void GetOrientationDataQuat(QuaternionInFloat *q) { putQuat(q, st.qOrient); }
API void GetImuOrientdataQuat(QuaternionInFloat *q) { putQuat(q, st.qImu); }
API void GetAccelCalibAccuracy(uint8_t *a) { if (a) *a = min3(st.accelStill / 25); }
API void GetMagCalibAccuracy(uint8_t *a) { if (a) *a = min3(magBits(st.magFaces) / 2); }
API void GetGyroCalibAccuracy(uint8_t *a) { if (a) *a = min3(st.gyroStill / 25); }

API void GetOrientationDataStatus(uint8_t *s)
{
    uint8_t a, other = 3;
    if (!s) return;
    GetAccelCalibAccuracy(&a);
    if (cfg.mode & MODE_MAG) GetMagCalibAccuracy(&other);
    else if (cfg.mode & MODE_GYRO) GetGyroCalibAccuracy(&other);
    *s = st.haveAccel ? (a < other ? a : other) : 0;
}

API void GetHeadingAccuracyDegree(float *h)
{
    if (h) *h = (cfg.mode & MODE_MAG) && st.haveMag ? 180.0f / (1 + 2 * magBits(st.magFaces)) : 180.0f;
}

/* Settings */

API void SetAccelDataRate(int16_t rate) { cfg.accelRate = rate; }
API void SetAccelRange(int16_t range) { if (range >= 0 && range <= 3) cfg.accelRange = range; }
API void SetMagDataRate(int16_t rate) { cfg.magRate = rate; }
API void SetSoftIronCorrectionMatrix(SicMatrix m) { cfg.sic = m; }
API void GetSoftIronCorrectionMatrix(SicMatrix *m) { if (m) *m = cfg.sic; }
API void GetFlipGestureStatus(uint8_t *s) { if (s) *s = st.flip; }
API void GetFlipGestureAngle(float *up, float *down) { if (up) *up = cfg.faceUp; if (down) *down = cfg.faceDown; }
API void SetFlipGestureAngle(int up, int down) { cfg.faceUp = (float)up; cfg.faceDown = (float)down; }
API void SetCompassHeadingSensitivity(uint8_t v) { cfg.headingSensitivity = v; }
API void SetNdofOrientCorrectionSpeed(uint8_t v) { cfg.correctionSpeed = v; }
API void SetCompassFilterMode(uint8_t v) { cfg.filterMode = v; }
API void SetMagCalibAccSensitivity(uint8_t v) { cfg.calibSensitivity = v; }
API void SetMagCalibSpeed(uint8_t v) { cfg.calibSpeed = v; }
API void SetCompassMagCalibAutoRecMode(uint8_t v) { cfg.autoRecMode = v; }

/* Step and significant motion detectors */

API void SetStepDetectionOpmode(uint8_t v) { cfg.stepOpmode = v; }
API void GetStepCount(uint64_t *c) { if (c) *c = st.steps; }
API void GetStepDetectionStatus(uint8_t *s) { if (s) *s = st.stepNow; }
API void GetSignificantmotionDetectionOpmode(uint16_t *m) { if (m) *m = cfg.sigOpmode; }
API void SetSignificantmotionDetectionOpmode(uint16_t m) { cfg.sigOpmode = m; st.sigStatus = 0; st.motion = 0; }
API void GetSignificantmotionDetectionStatus(uint16_t *s) { if (s) *s = st.sigStatus; }
