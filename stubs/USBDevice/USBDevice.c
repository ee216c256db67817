/*
 * Stand-in for the USB DFU driver library (USBDevice.dll) that WpfUsbDfu's Utils.DataInteraction
 * imports, and for the devices behind it: three chips in USB DFU mode, one APM32F072, one
 * APM32F407 and one APM32L072, simulated in memory. Their flash, option bytes and DFU state last
 * across close and reopen for as long as the library stays loaded.
 *
 * Requests (DfuSe): DNLOAD block 0 carries a command (0x21 + address: set the address pointer;
 * 0x41 + address: erase the page or sector holding it; 0x41 alone: mass erase; 0x92: read
 * unprotect), DNLOAD block 2 and up writes at the address pointer, a zero-length DNLOAD leaves DFU,
 * UPLOAD block n reads at the address pointer plus (n - 2) times its length; GETSTATUS, CLRSTATUS
 * and ABORT drive the DFU state.
 * A chip whose RDP byte is not 0xAA is read-protected: it answers every command but 0x92 with
 * dfuERROR and status 11.
 *
 * Build: gcc -shared -fPIC -o libUSBDevice.so USBDevice.c (Linux), gcc -shared -o USBDevice.dll
 * USBDevice.c (Windows, MinGW).
 */
#include <stdint.h>
#include <string.h>

#ifdef _WIN32
#define EXPORT __declspec(dllexport)
#else
#define EXPORT __attribute__((visibility("default")))
#endif

enum { DFU_DNLOAD = 1, DFU_UPLOAD = 2, DFU_GETSTATUS = 3, DFU_CLRSTATUS = 4, DFU_ABORT = 6 };
enum { DFU_IDLE = 2, DFU_DNLOAD_IDLE = 5, DFU_MANIFEST = 7, DFU_UPLOAD_IDLE = 9, DFU_ERROR = 10 };
enum { STATUS_OK = 0, STATUS_ADDRESS = 8, STATUS_PROTECTED = 11, STATUS_STALLEDPKT = 15 };

#define FLASH_START 0x08000000u

typedef struct {
    uint8_t Function;
    uint8_t Direction;
    uint8_t Request;
    uint16_t Value;
    uint16_t Index;
    uint16_t Length;
} CONTROLPIPE_REQ;

typedef struct {
    const char *product;
    const char *serial;
    uint32_t flash_size;
    const uint32_t *sectors; /* sector sizes, zero-terminated; NULL: pages of page_size */
    uint32_t page_size;
    uint32_t ob_address;
    uint32_t ob_size;
    uint32_t rdp_index;
    const uint8_t *ob_default;
    uint8_t *flash;
    uint8_t ob[20];
    intptr_t handle; /* 0 while closed */
    uint32_t pointer;
    uint8_t state;
    uint8_t status;
} Chip;

static uint8_t flash072[128 * 1024], flash407[1024 * 1024], flashL072[192 * 1024];
static const uint32_t sectors407[] = { 0x4000, 0x4000, 0x4000, 0x4000, 0x10000, 0x20000, 0x20000,
                                       0x20000, 0x20000, 0x20000, 0x20000, 0x20000, 0 };
/* Unprotected option bytes, laid out as the OB072, OB407 and OBL072 controls read them. */
static const uint8_t ob072[] = { 0xAA, 0x55, 0xFF, 0x00, 0xFF, 0x00, 0xFF, 0x00,
                                 0xFF, 0x00, 0xFF, 0x00, 0xFF, 0x00, 0xFF, 0x00 };
static const uint8_t ob407[] = { 0xEC, 0xAA, 0x13, 0x55, 0xEC, 0xAA, 0x13, 0x55,
                                 0xFF, 0xFF, 0x00, 0x00, 0xFF, 0xFF, 0x00, 0x00 };
static const uint8_t obL072[] = { 0xAA, 0xFF, 0x55, 0x00, 0x70, 0xFF, 0x8F, 0x00, 0x00, 0x00,
                                  0xFF, 0xFF, 0x00, 0x00, 0xFF, 0xFF, 0x00, 0x00, 0xFF, 0xFF };

static Chip chips[] = {
    { "APM32F072", "F0720001", sizeof flash072, NULL, 0x800, 0x1FFFF800, 16, 0, ob072, flash072 },
    { "APM32F407", "F4070001", sizeof flash407, sectors407, 0, 0x1FFFC000, 16, 1, ob407, flash407 },
    { "APM32L072", "L0720001", sizeof flashL072, NULL, 0x200, 0x1FF80000, 20, 0, obL072, flashL072 },
};
#define CHIP_COUNT (int)(sizeof chips / sizeof chips[0])

static int powered;
static intptr_t next_handle = 1;

static void power_on(void)
{
    if (powered) {
        return;
    }
    for (int i = 0; i < CHIP_COUNT; i++) {
        memset(chips[i].flash, 0xFF, chips[i].flash_size);
        memcpy(chips[i].ob, chips[i].ob_default, chips[i].ob_size);
        chips[i].state = DFU_IDLE;
    }
    powered = 1;
}

static Chip *find(intptr_t handle)
{
    for (int i = 0; handle != 0 && i < CHIP_COUNT; i++) {
        if (chips[i].handle == handle) {
            return &chips[i];
        }
    }
    return NULL;
}

static int is_protected(const Chip *chip)
{
    return chip->ob[chip->rdp_index] != 0xAA;
}

/* The simulated memory at [address, address + length), or NULL when it is not all in one area. */
static uint8_t *memory(Chip *chip, uint32_t address, uint32_t length)
{
    if (address >= FLASH_START && address - FLASH_START < chip->flash_size
        && length <= chip->flash_size - (address - FLASH_START)) {
        return chip->flash + (address - FLASH_START);
    }
    if (address >= chip->ob_address && address - chip->ob_address < chip->ob_size
        && length <= chip->ob_size - (address - chip->ob_address)) {
        return chip->ob + (address - chip->ob_address);
    }
    return NULL;
}

static int erase_unit(Chip *chip, uint32_t address)
{
    uint32_t offset = address - FLASH_START, start = 0, size = chip->page_size;
    if (address < FLASH_START || offset >= chip->flash_size) {
        return 0;
    }
    if (chip->sectors != NULL) {
        int i = 0;
        while (offset >= start + chip->sectors[i]) {
            start += chip->sectors[i++];
        }
        size = chip->sectors[i];
    } else {
        start = offset / size * size;
    }
    memset(chip->flash + start, 0xFF, size);
    return 1;
}

static uint8_t fail(Chip *chip, uint8_t status)
{
    chip->state = DFU_ERROR;
    chip->status = status;
    return 1;
}

static uint32_t address_of(const uint8_t *bytes)
{
    return bytes[0] | bytes[1] << 8 | bytes[2] << 16 | (uint32_t)bytes[3] << 24;
}

/* A command in DNLOAD block 0; the outcome shows in the next GETSTATUS, as on a device. */
static int command(Chip *chip, const uint8_t *data, uint16_t length)
{
    if (length == 1 && data[0] == 0x92) {
        memset(chip->flash, 0xFF, chip->flash_size);
        memcpy(chip->ob, chip->ob_default, chip->ob_size);
    } else if (is_protected(chip)) {
        return fail(chip, STATUS_PROTECTED);
    } else if (length == 5 && data[0] == 0x21) {
        if (memory(chip, address_of(data + 1), 0) == NULL) {
            return fail(chip, STATUS_ADDRESS);
        }
        chip->pointer = address_of(data + 1);
    } else if (length == 5 && data[0] == 0x41) {
        if (!erase_unit(chip, address_of(data + 1))) {
            return fail(chip, STATUS_ADDRESS);
        }
    } else if (length == 1 && data[0] == 0x41) {
        memset(chip->flash, 0xFF, chip->flash_size);
    } else {
        return fail(chip, STATUS_STALLEDPKT);
    }
    chip->state = DFU_DNLOAD_IDLE;
    chip->status = STATUS_OK;
    return 1;
}

EXPORT intptr_t USBDevice_Open(int index)
{
    power_on();
    if (index < 0 || index >= CHIP_COUNT) {
        return 0;
    }
    /* A new handle replaces any earlier one of the same device. */
    chips[index].handle = next_handle++;
    return chips[index].handle;
}

EXPORT int USBDevice_GetDescriptorText(intptr_t handle, char *text, int size)
{
    Chip *chip = find(handle);
    if (chip == NULL || size < 1) {
        return 0;
    }
    const char *parts[] = { "VID_0483&PID_DF11&", chip->serial, "&", chip->product };
    text[0] = '\0';
    for (int i = 0; i < 4; i++) {
        strncat(text, parts[i], size - 1 - strlen(text));
    }
    return 1;
}

EXPORT int USBDevice_Close(intptr_t handle)
{
    Chip *chip = find(handle);
    if (chip == NULL) {
        return 0;
    }
    chip->handle = 0;
    return 1;
}

EXPORT int USBDevice_ControlPipeRequest(intptr_t handle, CONTROLPIPE_REQ *req, uint8_t *buffer)
{
    Chip *chip = find(handle);
    if (chip == NULL || req->Function != 0 || (req->Length > 0 && buffer == NULL)) {
        return 0;
    }

    switch (req->Request) {
    case DFU_GETSTATUS: {
        if (req->Direction != 1 || req->Length < 6) {
            return 0;
        }
        uint8_t reply[6] = { chip->status, 0, 0, 0, chip->state, 0 };
        memcpy(buffer, reply, sizeof reply);
        req->Length = sizeof reply;
        if (chip->state == DFU_MANIFEST) {
            /* Left DFU: the device resets and comes back in DFU mode under a new handle. */
            chip->state = DFU_IDLE;
            chip->handle = 0;
        }
        return 1;
    }
    case DFU_CLRSTATUS:
        chip->state = DFU_IDLE;
        chip->status = STATUS_OK;
        return 1;
    case DFU_ABORT:
        if (chip->state == DFU_ERROR) {
            return 0;
        }
        chip->state = DFU_IDLE;
        return 1;
    }

    if (chip->state == DFU_ERROR) {
        return 0;
    }

    if (req->Request == DFU_DNLOAD && req->Direction == 0) {
        if (req->Length == 0) {
            chip->state = DFU_MANIFEST;
            return 1;
        }
        if (req->Value == 0) {
            return command(chip, buffer, req->Length);
        }
        if (req->Value < 2) {
            return 0;
        }
        uint8_t *target = memory(chip, chip->pointer, req->Length);
        if (is_protected(chip)) {
            return fail(chip, STATUS_PROTECTED);
        }
        if (target == NULL) {
            return fail(chip, STATUS_ADDRESS);
        }
        memcpy(target, buffer, req->Length);
        chip->state = DFU_DNLOAD_IDLE;
        return 1;
    }

    if (req->Request == DFU_UPLOAD && req->Direction == 1 && req->Value >= 2) {
        uint8_t *source = memory(chip, chip->pointer + (req->Value - 2u) * req->Length, req->Length);
        if (is_protected(chip) || source == NULL) {
            return 0;
        }
        memcpy(buffer, source, req->Length);
        chip->state = DFU_UPLOAD_IDLE;
        return 1;
    }
    return 0;
}
