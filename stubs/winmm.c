/* Stand-in de winmm.dll de Windows: responde mciSendStringA para las órdenes que envía ParryMod.Mci
   (open, setaudio volume, play, close). "Reproducir" imprime una línea en stdout en vez de sonar. */
#include <stdio.h>
#include <string.h>

#define MCIERR_INVALID_DEVICE_NAME 263
#define MCIERR_UNRECOGNIZED_COMMAND 261
#define MCIERR_OUT_OF_MEMORY 264
#define MCIERR_FILE_NOT_FOUND 275
#define MCIERR_INVALID_FILE 296
#define MAX_SOUNDS 16

typedef struct
{
    char alias[64];
    char path[1024];
    int volume;
} Sound;

static Sound sounds[MAX_SOUNDS];

static Sound *find_sound(const char *alias)
{
    for (int i = 0; i < MAX_SOUNDS; i++)
    {
        if (strcmp(sounds[i].alias, alias) == 0) return &sounds[i];
    }
    return NULL;
}

static unsigned int open_sound(const char *path, const char *alias)
{
    char head[12];
    FILE *file = fopen(path, "rb");
    if (file == NULL) return MCIERR_FILE_NOT_FOUND;
    size_t read = fread(head, 1, sizeof head, file);
    fclose(file);
    if (read < sizeof head || memcmp(head, "RIFF", 4) != 0 || memcmp(head + 8, "WAVE", 4) != 0)
        return MCIERR_INVALID_FILE;

    Sound *sound = find_sound(alias);
    if (sound == NULL) sound = find_sound("");
    if (sound == NULL) return MCIERR_OUT_OF_MEMORY;
    snprintf(sound->alias, sizeof sound->alias, "%s", alias);
    snprintf(sound->path, sizeof sound->path, "%s", path);
    sound->volume = 1000;
    return 0;
}

unsigned int mciSendStringA(const char *command, char *returnString, unsigned int returnLength, void *callback)
{
    char path[1024], alias[64];
    int volume;
    Sound *sound;

    if (sscanf(command, "open \"%1023[^\"]\" type %*s alias %63s", path, alias) == 2)
        return open_sound(path, alias);
    if (sscanf(command, "setaudio %63s volume to %d", alias, &volume) == 2)
    {
        if ((sound = find_sound(alias)) == NULL) return MCIERR_INVALID_DEVICE_NAME;
        sound->volume = volume;
        return 0;
    }
    if (sscanf(command, "play %63s", alias) == 1)
    {
        if ((sound = find_sound(alias)) == NULL) return MCIERR_INVALID_DEVICE_NAME;
        printf("[winmm] play %s: %s at volume %d\n", sound->alias, sound->path, sound->volume);
        fflush(stdout);
        return 0;
    }
    if (sscanf(command, "close %63s", alias) == 1)
    {
        if ((sound = find_sound(alias)) == NULL) return MCIERR_INVALID_DEVICE_NAME;
        sound->alias[0] = '\0';
        return 0;
    }
    return MCIERR_UNRECOGNIZED_COMMAND;
}
