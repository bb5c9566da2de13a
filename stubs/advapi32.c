/* Stand-in for the Windows service control manager (advapi32.dll) that the Enforcement Service's
 * Main calls. StartServiceCtrlDispatcher runs the table's ServiceMain, each status the service
 * reports is printed, and a "stop" or "shutdown" line on standard input reaches the control
 * handler as control 1 or 5. */
#include <pthread.h>
#include <stdio.h>
#include <string.h>

typedef void (*service_main_fn)(unsigned int argc, void *argv);
typedef unsigned int (*handler_ex_fn)(unsigned int control, unsigned int event_type, void *event_data, void *context);
typedef struct { const void *name; service_main_fn proc; } service_table_entry;
typedef struct { unsigned int type, state, accepted, exit_code, specific_exit_code, check_point, wait_hint; } service_status;

static handler_ex_fn handler;
static void *handler_context;

static void *read_controls(void *unused)
{
    char line[64];
    while (fgets(line, sizeof line, stdin)) {
        unsigned int control = strncmp(line, "stop", 4) == 0 ? 1 : strncmp(line, "shutdown", 8) == 0 ? 5 : 0;
        if (!control || !handler) continue;
        unsigned int result = handler(control, 0, NULL, handler_context);
        if (result) printf("control %u refused with error %u\n", control, result);
        fflush(stdout);
    }
    return NULL;
}

int StartServiceCtrlDispatcher(service_table_entry *table)
{
    pthread_t reader;
    pthread_create(&reader, NULL, read_controls, NULL);
    pthread_detach(reader);
    table[0].proc(0, NULL);
    return 1;
}

void *RegisterServiceCtrlHandlerEx(const void *name, handler_ex_fn h, void *context)
{
    handler = h;
    handler_context = context;
    return (void *)1;
}

int SetServiceStatus(void *handle, service_status *status)
{
    static const char *names[] = { "?", "stopped", "start pending", "stop pending", "running" };
    printf("service status: %s (accepts %u, exit code %u)\n", status->state <= 4 ? names[status->state] : "?", status->accepted, status->exit_code);
    fflush(stdout);
    return 1;
}
