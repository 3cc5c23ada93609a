/*
 * Stand-in for the three kernel32 calls SCSIDevice makes (CreateFile, DeviceIoControl,
 * CloseHandle), emulating one DVD drive, so SCSIDevice runs where there is no Windows and no
 * drive. Built as libkernel32.so beside the assemblies; DVDStuff.dll.config maps "kernel32.dll"
 * to it for Mono.
 *
 * Settings (environment variables, read when a drive is opened):
 *   DVD_STANDIN_DRIVE  the drive letter it answers to; any other letter fails like a missing drive
 *   DVD_STANDIN_IMAGE  an image file standing for the disc; its size gives the disc's sectors
 *
 * It answers SCSI pass-through (IOCTL_SCSI_PASS_THROUGH_DIRECT) for INQUIRY, READ CAPACITY,
 * READ DISC STRUCTURE, START STOP UNIT, PREVENT ALLOW MEDIUM REMOVAL, SET CD SPEED,
 * SET STREAMING, GET PERFORMANCE and MODE SELECT(10); anything else gives CHECK CONDITION with
 * sense data. IOCTL_SCSI_GET_INQUIRY_DATA returns a SCSI_ADAPTER_BUS_INFO with one bus holding
 * the drive as its one logical unit.
 *
 * Build: gcc -shared -fPIC -o libkernel32.so kernel32.c
 */
#include <ctype.h>
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define IOCTL_SCSI_PASS_THROUGH_DIRECT 0x4D014
#define IOCTL_SCSI_GET_INQUIRY_DATA 0x4100C
#define INVALID_HANDLE ((void *)(intptr_t)-1)
#define DRIVE_HANDLE ((void *)(intptr_t)0x100)
#define SECTOR 2048
#define SINGLE_LAYER_SECTORS 2295104u
#define FIRST_PSN 0x30000u
#define MAX_SPEED_KBS 22160u /* 16x DVD */

/* SCSI_PASS_THROUGH_DIRECT as the marshaller lays out SCSIDevice's class: natural alignment,
   so the pointer moves the later fields on 64-bit. */
typedef struct {
    uint16_t Length;
    uint8_t ScsiStatus, PathId, TargetId, Lun, CdbLength, SenseInfoLength, DataDirection;
    uint32_t DataTransferLength;
    uint32_t TimeOutValue;
    uint8_t *DataBuffer;
    uint32_t SenseInfoOffset;
    uint8_t Cdb[16];
    uint32_t Filler;
    uint8_t SenseBuf[32];
} PassThrough;

static struct {
    int open;
    uint32_t sectors;
    int tray_open, spinning, locked;
    uint32_t speed;
} drive;

static void put32(uint8_t *p, uint32_t v)
{
    p[0] = v >> 24; p[1] = v >> 16; p[2] = v >> 8; p[3] = v;
}

void *CreateFile(const char *name, uint32_t access, uint32_t share, void *security,
                 uint32_t disposition, uint32_t flags, void *template_file)
{
    const char *letter = getenv("DVD_STANDIN_DRIVE");
    const char *image = getenv("DVD_STANDIN_IMAGE");
    size_t n = strlen(name);
    struct stat st;
    /* "\\.\X:" names drive X. */
    if (!letter || !image || n < 6 || strncmp(name, "\\\\.\\", 4) != 0 || name[n - 1] != ':'
        || toupper((unsigned char)name[n - 2]) != toupper((unsigned char)letter[0])
        || stat(image, &st) != 0) {
        errno = 2; /* ERROR_FILE_NOT_FOUND */
        return INVALID_HANDLE;
    }
    drive.open = 1;
    drive.sectors = (uint32_t)(st.st_size / SECTOR);
    if (!drive.speed)
        drive.spinning = 1, drive.speed = MAX_SPEED_KBS;
    return DRIVE_HANDLE;
}

int CloseHandle(void *handle)
{
    if (handle != DRIVE_HANDLE || !drive.open) {
        errno = 6; /* ERROR_INVALID_HANDLE */
        return 0;
    }
    drive.open = 0;
    return 1;
}

/* Fixed-format sense data: CHECK CONDITION with key, ASC and ASCQ. */
static void check_condition(PassThrough *p, uint8_t key, uint8_t asc, uint8_t ascq)
{
    p->ScsiStatus = 0x02;
    memset(p->SenseBuf, 0, sizeof p->SenseBuf);
    p->SenseBuf[0] = 0x70;
    p->SenseBuf[2] = key;
    p->SenseBuf[7] = 10;
    p->SenseBuf[12] = asc;
    p->SenseBuf[13] = ascq;
}

static void inquiry(uint8_t *d)
{
    memset(d, 0, 36);
    d[0] = 0x05; /* CD/DVD device */
    d[1] = 0x80; /* removable */
    d[2] = 0x05;
    d[3] = 0x02;
    d[4] = 31;
    memcpy(d + 8, "STANDIN DVD IMAGE DRIVE 1.00", 28);
}

/* Copies the answer into the caller's buffer, no more than it holds or asked for. */
static void reply(PassThrough *p, const uint8_t *data, uint32_t length, uint32_t allocation)
{
    if (length > allocation)
        length = allocation;
    if (length > p->DataTransferLength)
        length = p->DataTransferLength;
    if (p->DataBuffer)
        memcpy(p->DataBuffer, data, length);
}

static void execute(PassThrough *p)
{
    const uint8_t *cdb = p->Cdb;
    uint8_t data[2052];
    memset(data, 0, sizeof data);
    p->ScsiStatus = 0;
    int needs_disc = cdb[0] == 0x25 || cdb[0] == 0xAD || cdb[0] == 0xAC;
    if (needs_disc && drive.tray_open) {
        check_condition(p, 0x02, 0x3A, 0x00); /* NOT READY: medium not present */
        return;
    }
    switch (cdb[0]) {
    case 0x12: /* INQUIRY */
        inquiry(data);
        reply(p, data, 36, (cdb[3] << 8) | cdb[4]);
        break;
    case 0x25: /* READ CAPACITY: last LBA and block length */
        put32(data, drive.sectors - 1);
        put32(data + 4, SECTOR);
        reply(p, data, 8, 8);
        break;
    case 0xAD: { /* READ DISC STRUCTURE, format 0: physical format information */
        if (cdb[7] != 0) {
            check_condition(p, 0x05, 0x24, 0x00);
            break;
        }
        int dual = drive.sectors > SINGLE_LAYER_SECTORS;
        uint32_t layer0 = dual ? (drive.sectors + 1) / 2 : drive.sectors;
        data[0] = 2050 >> 8;
        data[1] = 2050 & 0xFF;
        uint8_t *s = data + 4;
        s[0] = 0x01;                          /* DVD-ROM */
        s[1] = 0x02;                          /* 120 mm, 10.08 Mbit/s */
        s[2] = dual ? 0x31 : 0x01;            /* layers - 1 in bits 5-6, opposite track path */
        put32(s + 4, FIRST_PSN);
        if (dual) {
            uint32_t layer0_end = FIRST_PSN + layer0 - 1;
            /* Layer 1 starts at the complement of layer 0's end. */
            put32(s + 8, (~layer0_end & 0xFFFFFF) + (drive.sectors - layer0) - 1);
            put32(s + 12, layer0_end);
        } else {
            put32(s + 8, FIRST_PSN + drive.sectors - 1);
        }
        reply(p, data, 2052, (cdb[8] << 8) | cdb[9]);
        break;
    }
    case 0x1B: { /* START STOP UNIT */
        int power = cdb[4] >> 4, loej = cdb[4] & 2, start = cdb[4] & 1;
        if (power) {
            drive.spinning = power != 3;
        } else if (loej && !start && drive.locked) {
            check_condition(p, 0x05, 0x53, 0x02); /* medium removal prevented */
        } else if (loej) {
            drive.tray_open = !start;
            drive.spinning = start;
        } else {
            drive.spinning = start && !drive.tray_open;
        }
        break;
    }
    case 0x1E: /* PREVENT ALLOW MEDIUM REMOVAL */
        drive.locked = cdb[4] & 1;
        break;
    case 0xBB: { /* SET CD SPEED: 0xFFFF asks for the maximum */
        uint32_t speed = (cdb[2] << 8) | cdb[3];
        drive.speed = speed > MAX_SPEED_KBS ? MAX_SPEED_KBS : speed;
        break;
    }
    case 0xB6: { /* SET STREAMING: one 28-byte performance descriptor */
        uint32_t length = (cdb[9] << 8) | cdb[10];
        if (length < 28 || p->DataTransferLength < 28 || !p->DataBuffer) {
            check_condition(p, 0x05, 0x24, 0x00);
            break;
        }
        uint8_t *d = p->DataBuffer;
        uint32_t size = (d[12] << 24) | (d[13] << 16) | (d[14] << 8) | d[15];
        uint32_t time = (d[16] << 24) | (d[17] << 16) | (d[18] << 8) | d[19];
        drive.speed = time && (uint64_t)size * 1000 / time < MAX_SPEED_KBS
            ? (uint32_t)((uint64_t)size * 1000 / time) : MAX_SPEED_KBS;
        break;
    }
    case 0xAC: { /* GET PERFORMANCE: one descriptor over the whole disc */
        uint32_t wanted = (cdb[8] << 8) | cdb[9];
        uint32_t count = wanted ? 1 : 0;
        put32(data, 4 + 16 * count);
        if (count) {
            put32(data + 12, drive.speed);
            put32(data + 16, drive.sectors - 1);
            put32(data + 20, drive.speed);
        }
        reply(p, data, 8 + 16 * count, 8 + 16 * count);
        break;
    }
    case 0x55: /* MODE SELECT(10): parameters taken as they are */
        break;
    default:
        check_condition(p, 0x05, 0x20, 0x00); /* invalid command operation code */
    }
}

int DeviceIoControl(void *handle, uint32_t code, void *in, uint32_t in_size, void *out,
                    uint32_t out_size, int32_t *returned, void *overlapped)
{
    if (handle != DRIVE_HANDLE || !drive.open) {
        errno = 6; /* ERROR_INVALID_HANDLE */
        return 0;
    }
    /* SCSIDevice names an 80-byte block; on 64-bit the marshalled block is 88 bytes, which it
       writes and reads back whole, so the whole structure is answered. */
    if (code == IOCTL_SCSI_PASS_THROUGH_DIRECT && in && in_size >= 80) {
        execute((PassThrough *)in);
        if (out && out != in)
            memcpy(out, in, out_size < in_size ? out_size : in_size);
        *returned = (int32_t)(out_size < in_size ? out_size : in_size);
        return 1;
    }
    /* SCSI_ADAPTER_BUS_INFO: NumberOfBuses, then BusData[0] at 4 (NumberOfLogicalUnits,
       InitiatorBusId, InquiryDataOffset at 8). The SCSI_INQUIRY_DATA at 12 has PathId, TargetId,
       Lun, DeviceClaimed, InquiryDataLength, NextInquiryDataOffset (0: the last), then the
       INQUIRY bytes at 24. */
    if (code == IOCTL_SCSI_GET_INQUIRY_DATA && out && out_size >= 60) {
        uint8_t *o = out;
        memset(out, 0, out_size);
        o[0] = 1;
        o[4] = 1;
        o[5] = 7;
        o[8] = 12;
        o[15] = 1;
        o[16] = 36;
        inquiry(o + 24);
        *returned = 60;
        return 1;
    }
    errno = 1; /* ERROR_INVALID_FUNCTION */
    return 0;
}
