/*
 * Stand-in for rootpacommon, the native library that drives the device's secure
 * environment (TEE, through a session to its CMTL trustlet) and talks to the Service
 * Enabler (SE) server that provisions it. Neither the device nor the SE server exists
 * here: this library keeps the device's root and SP containers in memory for the life
 * of the process, answers from them, and reports the provisioning states that the SE
 * would bring about. Callbacks are called on the calling thread, before returning.
 *
 * Build: gcc -shared -fPIC -o librootpacommon.so rootpacommon.c
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ROOTPA_OK 0
#define ROOTPA_ERROR_MOBICORE_CONNECTION 5
#define ROOTPA_ERROR_OUT_OF_MEMORY 6
#define ROOTPA_ERROR_INTERNAL 7
#define ROOTPA_ERROR_SE_PRECONDITION_NOT_MET 13
#define ROOTPA_ERROR_INTERNAL_NO_CONTAINER 48

#define CONNECTING_SERVICE_ENABLER 1
#define AUTHENTICATING_SOC 2
#define CREATING_ROOT_CONTAINER 3
#define AUTHENTICATING_ROOT 4
#define CREATING_SP_CONTAINER 5
#define FINISHED_PROVISIONING 6
#define PROVISIONING_STATE_ERROR 7
#define UNREGISTERING_ROOT_CONTAINER 8
#define PROVISIONING_STATE_INSTALL_TRUSTLET 0xFEED
#define PROVISIONING_STATE_THREAD_EXITING 0xDEAD

#define MC_CONT_STATE_REGISTERED 1
#define MC_CONT_STATE_ACTIVATED 2

#define CMP_RESPONSE_BIT 0x80000000u
#define MAX_TLTS 16
#define MAX_SPS 64
#define OS_INFO_BUFFER 64

typedef struct { int32_t ignoreError; uint32_t ret; uint32_t intRet; uint32_t id; } CommonMessage;
typedef struct { uint32_t length; uint8_t* contentP; CommonMessage hdr; } CmpMessage;
typedef struct { uint8_t value[16]; } mcUuid_t;
typedef struct {
    const uint8_t* dataP;
    uint32_t dataLength;
    int32_t dataType;
    mcUuid_t uuid;
    uint32_t minTltVersion;
    const uint8_t* tltPukHashP;
    uint32_t tltPukHashLength;
    uint32_t memoryType;
    uint32_t numberOfInstances;
    uint32_t flags;
} trustletInstallationData_t;
typedef struct { const uint8_t* trustletP; uint32_t trustletSize; } tltInfo_t;
typedef struct { char* imeiEsnP; char* mnoP; char* brandP; char* manufacturerP; char* hardwareP; char* modelP; char* versionP; } osInfo_t;
typedef struct { mcUuid_t uuid; int32_t state; } TltContainerData;
typedef struct { int32_t state; int32_t nbrOfTlts; TltContainerData tltContainers[MAX_TLTS]; } SpContainerStructure;
typedef struct {
    char productId[64];
    uint32_t versionMci, versionSo, versionMclf, versionContainer, versionMcConfig, versionTlApi, versionDrApi, versionCmp;
} mcVersionInfo_t;
typedef struct { uint32_t sipId; uint8_t data[12]; } mcSuid_t;

typedef void (*stateCallback_t)(int32_t state, uint32_t err, tltInfo_t* tltInfoP);
typedef uint32_t (*sysInfoCallback_t)(osInfo_t* osInfoP);

typedef struct { uint32_t spid; SpContainerStructure structure; } SpContainer;

static int sessionOpen = 0;
static int rootRegistered = 0;
static SpContainer spContainers[MAX_SPS];
static int nbrOfSps = 0;
static char* storageDir = NULL;
static char* certDir = NULL;
static char* seAddress = NULL;

static SpContainer* findSp(uint32_t spid)
{
    for (int i = 0; i < nbrOfSps; i++)
        if (spContainers[i].spid == spid) return &spContainers[i];
    return NULL;
}

static void report(stateCallback_t stateCb, int32_t state, uint32_t err, tltInfo_t* tltInfoP)
{
    tltInfo_t none = { NULL, 0 };
    stateCb(state, err, tltInfoP ? tltInfoP : &none);
}

uint32_t openSessionToCmtl(void)
{
    sessionOpen = 1;
    return ROOTPA_OK;
}

void closeSessionToCmtl(void)
{
    sessionOpen = 0;
}

void setPaths(const char* storageDirP, const char* certDirP)
{
    free(storageDir);
    free(certDir);
    storageDir = strdup(storageDirP);
    certDir = strdup(certDirP);
}

uint32_t setSeAddress(const char* addrP, uint32_t length)
{
    free(seAddress);
    seAddress = strndup(addrP, length);
    return ROOTPA_OK;
}

uint32_t getVersion(int32_t* tagP, mcVersionInfo_t* versionP)
{
    *tagP = 2;
    memset(versionP, 0, sizeof(*versionP));
    strcpy(versionP->productId, "rootpacommon stand-in");
    versionP->versionMci = 0x00010000;
    versionP->versionSo = 0x00020002;
    versionP->versionMclf = 0x00020000;
    versionP->versionContainer = 0x00020001;
    versionP->versionMcConfig = 0x00000002;
    versionP->versionTlApi = 0x00010002;
    versionP->versionDrApi = 0x00010001;
    versionP->versionCmp = 0x00030000;
    return ROOTPA_OK;
}

/* The device id is this machine's /etc/machine-id: 32 hex digits, 16 bytes. */
uint32_t getSuid(mcSuid_t* suidP)
{
    uint8_t id[16];
    FILE* f = fopen("/etc/machine-id", "r");
    if (f == NULL) return ROOTPA_ERROR_INTERNAL;
    for (int i = 0; i < 16; i++)
    {
        unsigned int byte;
        if (fscanf(f, "%2x", &byte) != 1) { fclose(f); return ROOTPA_ERROR_INTERNAL; }
        id[i] = (uint8_t)byte;
    }
    fclose(f);
    suidP->sipId = ((uint32_t)id[0] << 24) | ((uint32_t)id[1] << 16) | ((uint32_t)id[2] << 8) | id[3];
    memcpy(suidP->data, id + 4, 12);
    return ROOTPA_OK;
}

uint32_t isRootContainerRegistered(int32_t* isRegisteredP)
{
    *isRegisteredP = rootRegistered;
    return ROOTPA_OK;
}

uint32_t isSpContainerRegistered(uint32_t spid, int32_t* isRegisteredP)
{
    *isRegisteredP = findSp(spid) != NULL;
    return ROOTPA_OK;
}

uint32_t getSpContainerState(uint32_t spid, int32_t* stateP)
{
    SpContainer* sp = findSp(spid);
    if (sp == NULL) return ROOTPA_ERROR_INTERNAL_NO_CONTAINER;
    *stateP = sp->structure.state;
    return ROOTPA_OK;
}

uint32_t getSpContainerStructure(uint32_t spid, SpContainerStructure* structureP)
{
    SpContainer* sp = findSp(spid);
    if (sp == NULL) return ROOTPA_ERROR_INTERNAL_NO_CONTAINER;
    *structureP = sp->structure;
    return ROOTPA_OK;
}

uint32_t doProvisioning(uint32_t spid, stateCallback_t stateCb, sysInfoCallback_t sysInfoCb)
{
    char buffers[7][OS_INFO_BUFFER];
    memset(buffers, 0, sizeof(buffers));
    osInfo_t osInfo = { buffers[0], buffers[1], buffers[2], buffers[3], buffers[4], buffers[5], buffers[6] };

    SpContainer* sp = findSp(spid);
    if (sp == NULL && nbrOfSps == MAX_SPS) return ROOTPA_ERROR_OUT_OF_MEMORY;
    sysInfoCb(&osInfo);

    report(stateCb, CONNECTING_SERVICE_ENABLER, ROOTPA_OK, NULL);
    report(stateCb, AUTHENTICATING_SOC, ROOTPA_OK, NULL);
    if (!rootRegistered)
    {
        report(stateCb, CREATING_ROOT_CONTAINER, ROOTPA_OK, NULL);
        rootRegistered = 1;
    }
    report(stateCb, AUTHENTICATING_ROOT, ROOTPA_OK, NULL);
    report(stateCb, CREATING_SP_CONTAINER, ROOTPA_OK, NULL);
    if (sp == NULL)
    {
        sp = &spContainers[nbrOfSps++];
        memset(sp, 0, sizeof(*sp));
        sp->spid = spid;
    }
    sp->structure.state = MC_CONT_STATE_ACTIVATED;
    report(stateCb, FINISHED_PROVISIONING, ROOTPA_OK, NULL);
    report(stateCb, PROVISIONING_STATE_THREAD_EXITING, ROOTPA_OK, NULL);
    return ROOTPA_OK;
}

uint32_t installTrustlet(uint32_t spid, stateCallback_t stateCb, sysInfoCallback_t sysInfoCb,
                         trustletInstallationData_t* dataP)
{
    (void)sysInfoCb;
    SpContainer* sp = findSp(spid);
    if (sp == NULL) return ROOTPA_ERROR_SE_PRECONDITION_NOT_MET;

    SpContainerStructure* s = &sp->structure;
    int i = 0;
    while (i < s->nbrOfTlts && memcmp(&s->tltContainers[i].uuid, &dataP->uuid, sizeof(mcUuid_t)) != 0) i++;
    if (i == MAX_TLTS) return ROOTPA_ERROR_OUT_OF_MEMORY;

    report(stateCb, CONNECTING_SERVICE_ENABLER, ROOTPA_OK, NULL);
    tltInfo_t installed = { dataP->dataP, dataP->dataLength };
    report(stateCb, PROVISIONING_STATE_INSTALL_TRUSTLET, ROOTPA_OK, &installed);
    s->tltContainers[i].uuid = dataP->uuid;
    s->tltContainers[i].state = MC_CONT_STATE_REGISTERED;
    if (i == s->nbrOfTlts) s->nbrOfTlts++;
    report(stateCb, PROVISIONING_STATE_THREAD_EXITING, ROOTPA_OK, NULL);
    return ROOTPA_OK;
}

uint32_t unregisterRootContainer(stateCallback_t stateCb, sysInfoCallback_t sysInfoCb)
{
    (void)sysInfoCb;
    if (!rootRegistered)
    {
        report(stateCb, PROVISIONING_STATE_ERROR, ROOTPA_ERROR_INTERNAL_NO_CONTAINER, NULL);
        report(stateCb, PROVISIONING_STATE_THREAD_EXITING, ROOTPA_OK, NULL);
        return ROOTPA_ERROR_INTERNAL_NO_CONTAINER;
    }
    report(stateCb, UNREGISTERING_ROOT_CONTAINER, ROOTPA_OK, NULL);
    rootRegistered = 0;
    nbrOfSps = 0;
    report(stateCb, FINISHED_PROVISIONING, ROOTPA_OK, NULL);
    report(stateCb, PROVISIONING_STATE_THREAD_EXITING, ROOTPA_OK, NULL);
    return ROOTPA_OK;
}

uint32_t executeCmpCommands(int32_t numberOfCommands, CmpMessage* commands, CmpMessage* responses,
                            uint32_t* internalError)
{
    if (!sessionOpen) return ROOTPA_ERROR_MOBICORE_CONNECTION;
    for (int i = 0; i < numberOfCommands; i++)
    {
        responses[i].length = commands[i].length;
        responses[i].contentP = malloc(commands[i].length ? commands[i].length : 1);
        if (responses[i].contentP == NULL) return ROOTPA_ERROR_OUT_OF_MEMORY;
        memcpy(responses[i].contentP, commands[i].contentP, commands[i].length);
        responses[i].hdr.ignoreError = commands[i].hdr.ignoreError;
        responses[i].hdr.ret = ROOTPA_OK;
        responses[i].hdr.intRet = 0;
        responses[i].hdr.id = commands[i].hdr.id | CMP_RESPONSE_BIT;
        internalError[i] = 0;
    }
    return ROOTPA_OK;
}
