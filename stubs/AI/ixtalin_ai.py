"""
Stand-in for Ixtalin's Python AI backend in Tools/AI (its mastering, repair, separation and vocal
models are not part of this code base). It answers every job kind the App sends with plain signal
processing through the FFmpeg the request names, computed from the given audio; only the Python
standard library is used, so there are no packages or models to set up.

Protocol of AudioJobClient: argv[1] is a UTF-8 JSON request {kind, input, options, reference,
directory, ffmpeg}. Each stdout line is a JSON object: {progress, message, indeterminate} while
working, then once {files, report, measurements}. A failure prints its message to stderr and
exits with 1. Results are 48 kHz stereo 32-bit float WAVs in the job folder.
"""
import json
import os
import re
import shutil
import struct
import subprocess
import sys

RATE = 48000
STEREO = 'aformat=sample_rates=%d:channel_layouts=stereo' % RATE
# Tone of the master and mix presets; unknown names leave the tone alone.
TONES = {'Warm': 'bass=g=2,treble=g=-1.5', 'Punch': 'bass=g=1.5:f=80,equalizer=f=3000:t=q:w=1:g=1',
         'Voice': 'highpass=f=80,equalizer=f=2500:t=q:w=1:g=2', 'Vocal Forward': 'equalizer=f=2500:t=q:w=1:g=2',
         'Acoustic': 'equalizer=f=250:t=q:w=1:g=-1.5,treble=g=1'}


def say(percent, message, indeterminate=False):
    print(json.dumps({'progress': percent, 'message': message, 'indeterminate': indeterminate}), flush=True)


def ffmpeg(req, *args):
    """Runs the request's FFmpeg and returns its log; a failure raises FFmpeg's last line."""
    run = subprocess.run([req['ffmpeg'], '-hide_banner', '-nostdin', '-y', *args],
                         capture_output=True, text=True, errors='replace')
    if run.returncode != 0:
        raise RuntimeError('FFmpeg: ' + (run.stderr.strip().splitlines() or ['Exit-Code %d' % run.returncode])[-1])
    return run.stderr


def target(req, name):
    """FFmpeg output arguments for the result `name`: raw float samples that wrap() turns into a WAV."""
    return ['-ar', str(RATE), '-ac', '2', '-c:a', 'pcm_f32le', '-f', 'f32le', os.path.join(req['directory'], name + '.f32')]


def wrap(req, name):
    """Writes <name>.wav as a plain IEEE-float WAV (format tag 3) around the raw samples."""
    raw, path = os.path.join(req['directory'], name + '.f32'), os.path.join(req['directory'], name + '.wav')
    size = os.path.getsize(raw)
    with open(path, 'wb') as wav, open(raw, 'rb') as data:
        wav.write(struct.pack('<4sI4s4sIHHIIHH4sI', b'RIFF', 36 + size, b'WAVE', b'fmt ', 16, 3, 2, RATE, RATE * 8, 8, 32,
                              b'data', size))
        shutil.copyfileobj(data, wav)
    os.remove(raw)
    return path


def render(req, name, inputs, graph):
    """Runs the filter graph over the inputs into one result WAV."""
    ffmpeg(req, *[a for i in inputs for a in ('-i', i)], '-filter_complex', graph, *target(req, name))
    return wrap(req, name)


def measure(req, path):
    """Duration, sample peak, integrated loudness and loudness range of a file (EBU R128 scan)."""
    log = ffmpeg(req, '-i', path, '-af', 'ebur128=peak=sample:framelog=verbose', '-f', 'null', '-')
    last = lambda pattern: max(-120.0, float(re.findall(pattern, log)[-1]))
    h, m, s = re.search(r'Duration: (\d+):(\d+):([\d.]+)', log).groups()
    return {'duration': int(h) * 3600 + int(m) * 60 + float(s), 'peak_db': last(r'Peak:\s+(\S+) dBFS'),
            'loudness_lufs': last(r'I:\s+(\S+) LUFS'), 'loudness_range_lu': last(r'LRA:\s+(\S+) LU\b')}


def describe(values):
    return 'Dauer %.2f s · Spitze %.1f dBFS · Lautheit %.1f LUFS · Lautheitsbereich %.1f LU' % (
        values['duration'], values['peak_db'], values['loudness_lufs'], values['loudness_range_lu'])


def master(req, o):
    say(10, 'Messe das Eingangssignal ...')
    before = measure(req, req['input'])
    say(40, 'Mastering: Kompressor, Stereobreite, Lautheit und Limiter ...')
    chain = [STEREO, TONES.get(o.get('preset'), 'anull'),
             'acompressor=threshold=%gdB:ratio=%g' % (o.get('threshold', -22), o.get('ratio', 2)),
             'extrastereo=m=%g' % o.get('width', 1),
             'loudnorm=I=%g:TP=%g:LRA=11' % (o.get('target', -14), o.get('ceiling', -1)),
             'aresample=%d,alimiter=limit=%g:level=0' % (RATE, 10 ** (o.get('ceiling', -1) / 20))]
    out = render(req, 'master', [req['input']], ','.join(chain))
    say(90, 'Messe das Ergebnis ...')
    after = measure(req, out)
    report = 'Master (%s, %s): Ziel %g LUFS, Ceiling %g dBFS\nVorher: %s\nNachher: %s' % (
        o.get('preset'), 'manuell' if o.get('manual') else 'automatisch', o.get('target', -14), o.get('ceiling', -1),
        describe(before), describe(after))
    return [out], report, {'before': before, 'after': after}


def repair(req, o):
    strength = o.get('strength', 0.45)
    say(10, 'Messe das Eingangssignal ...')
    before = measure(req, req['input'])
    steps = [('dc', 'highpass=f=5'),
             ('hum', 'bandreject=f=50:w=4,bandreject=f=100:w=4,bandreject=f=150:w=4'),
             ('declip', 'adeclip'),
             ('click', 'adeclick'),
             # The echo is cancelled by subtracting the input delayed by echoDelayMs at echoGain.
             ('echo', 'asplit[dry][wet];[wet]adelay=%g:all=1,volume=%g[late];[dry][late]amix=inputs=2:normalize=0:'
                      'duration=first' % (o.get('echoDelayMs', 180), -o.get('echoGain', 0.3))),
             # Reverb tails, 30 dB and more under the peak, are pulled down by a gate.
             ('dereverb', 'agate=threshold=%g:ratio=%g:release=80' % (10 ** ((before['peak_db'] - 30) / 20), 1.5 + 4 * strength)),
             ('denoise', 'afftdn=nr=%g' % (6 + 30 * strength))]
    chosen = [(key, chain) for key, chain in steps if o.get(key)]
    say(20, 'Repair: ' + (', '.join(key for key, _ in chosen) or 'keine Funktion gewählt') + ' ...')
    out = render(req, 'repair', [req['input']], ','.join([STEREO] + [chain for _, chain in chosen]))
    say(90, 'Messe das Ergebnis ...')
    after = measure(req, out)
    report = 'Repair (%s, Stärke %d %%): %s\nVorher: %s\nNachher: %s' % (
        'automatisch' if o.get('auto') else 'manuell', round(strength * 100),
        ', '.join(key for key, _ in chosen) or 'keine Funktion', describe(before), describe(after))
    return [out], report, {'before': before, 'after': after}


def band(low, high, part):
    """Filter chain taking the mid (L+R), side (L-R) or whole signal between two frequencies."""
    mix = {'mid': 'pan=stereo|c0=0.5*c0+0.5*c1|c1=0.5*c0+0.5*c1,', 'side': 'pan=stereo|c0=0.5*c0-0.5*c1|c1=0.5*c1-0.5*c0,',
           'all': ''}[part]
    return mix + ','.join(['highpass=f=%d' % low] * bool(low) + ['lowpass=f=%d' % high] * bool(high) or ['anull'])


# Stems as frequency bands of the mid or side signal; names follow the roles of the multitrack.
DRUMS = [('drums_low_derived', 4000, 7000, 'mid'), ('drums_mid_derived', 7000, 11000, 'mid'),
         ('drums_high_derived', 11000, 0, 'mid')]
MELODIC = [('bass', 0, 200, 'all'), ('guitar', 200, 1500, 'side'), ('piano', 1500, 4000, 'side')]
MODELS = {'4': [('vocals', 200, 4000, 'mid'), ('drums', 4000, 0, 'mid'), ('bass', 0, 200, 'all'), ('other', 200, 0, 'side')],
          '6': [('vocals', 200, 4000, 'mid'), ('drums', 4000, 0, 'mid')] + MELODIC + [('other', 4000, 0, 'side')],
          '10': [('vocals', 200, 4000, 'mid')] + DRUMS + MELODIC + [
              ('other_low_derived', 4000, 6000, 'side'), ('other_mid_derived', 6000, 10000, 'side'),
              ('other_high_derived', 10000, 0, 'side')]}
VOICES = {'lead_vocals': (300, 3000, 'mid'), 'backing_vocals': (200, 4000, 'side'), 'crowd_vocals': (4000, 10000, 'side')}


def stems(req, o):
    model = str(o.get('model', '6 Stems')).split()[0]
    parts = MODELS.get(model, MODELS['10'] if model == '12' else MODELS['6'])
    # The 12-track model, backing or crowd replace the vocals with lead, backing and crowd voices.
    voices = [v for v, on in [('lead_vocals', True), ('backing_vocals', o.get('backing') or model == '12'),
                              ('crowd_vocals', o.get('crowd') or model == '12')] if on]
    if len(voices) > 1:
        parts = [(v, *VOICES[v]) for v in voices] + [p for p in parts if p[0] != 'vocals']
    say(20, 'Trenne %d Spuren (%s) ...' % (len(parts), o.get('model')))
    labels = ''.join('[s%d]' % i for i in range(len(parts)))
    graph = ';'.join(['[0:a]%s,asplit=%d%s' % (STEREO, len(parts), labels)] +
                     ['[s%d]%s[o%d]' % (i, band(*p[1:]), i) for i, p in enumerate(parts)])
    ffmpeg(req, '-i', req['input'], '-filter_complex', graph,
           *[a for i, p in enumerate(parts) for a in ['-map', '[o%d]' % i] + target(req, p[0])])
    files = [wrap(req, p[0]) for p in parts]
    report = 'Stems (%s, Gerät %s): %s' % (o.get('model'), o.get('device'), ', '.join(p[0] for p in parts))
    return files, report, {'stems': [p[0] for p in parts]}


def analyze(req, o):
    say(30, 'Analysiere %s ...' % os.path.basename(req['input']))
    values = measure(req, req['input'])
    return [], 'Analyse von %s\n%s' % (os.path.basename(req['input']), describe(values)), values


def curve(points, start):
    """FFmpeg expression of AutomationCurve.Evaluate at session time start + t: linear between the
    points, their first or last value outside them, 0 without points."""
    if not points:
        return '0'
    expr = '%g' % points[-1]['Value']
    for a, b in reversed(list(zip(points, points[1:]))):
        span = max(b['TimeSeconds'] - a['TimeSeconds'], 1e-9)
        expr = 'if(lt(T,%g),%g+(%g)*(T-(%g))/%g,%s)' % (b['TimeSeconds'], a['Value'], b['Value'] - a['Value'],
                                                        a['TimeSeconds'], span, expr)
    return ('if(lt(T,%g),%g,%s)' % (points[0]['TimeSeconds'], points[0]['Value'], expr)).replace('T', '(t+%g)' % start)


def mix(req, o):
    clips, duration = o.get('clips') or [], o['duration']
    if not clips:
        raise RuntimeError('Keine hörbare Spur mit Clips zum Mischen.')
    say(10, 'Mische %d Clips ...' % len(clips))
    inputs, chains = [], []
    for i, c in enumerate(clips):
        inputs += ['-ss', '%g' % c['offset'], '-t', '%g' % c['duration'], '-i', c['file']]
        stretch = max(0.1, c.get('stretch') or 1)
        length = c['duration'] * stretch
        tempo, steps = 1 / stretch, []
        while tempo < 0.5:
            steps.append('atempo=0.5')
            tempo /= 0.5
        steps.append('atempo=%g' % tempo)
        fades = (['afade=t=in:d=%g' % c['fadeIn']] if c.get('fadeIn') else []) + (
            ['afade=t=out:st=%g:d=%g' % (max(0, length - c['fadeOut']), c['fadeOut'])] if c.get('fadeOut') else [])
        # Gain in dB plus volume automation; pan plus pan automation, each side at most 1 as in playback.
        gain = 'pow(10,(%g+%s)/20)' % (c.get('gain', 0), curve(c.get('volumeAutomation'), c['start']))
        pan = 'max(-1,min(1,%g+%s))' % (c.get('pan', 0), curve(c.get('panAutomation'), c['start']))
        # c=same keeps the stereo layout, without which the preset's tone filters below skip both channels.
        chains.append("[%d:a]%s,aeval='val(0)*%s*min(1,1-%s)|val(1)*%s*min(1,1+%s)':c=same,adelay=%dS:all=1[c%d]" % (
            i, ','.join([STEREO] + steps + fades), gain, pan, gain, pan, round(c['start'] * RATE), i))
    tone = ',' + TONES.get(o.get('preset'), 'anull') + ',alimiter=limit=0.98:level=0' if o.get('auto') else ''
    graph = ';'.join(chains) + ';%samix=inputs=%d:normalize=0:duration=longest,apad=whole_dur=%g,atrim=end=%g%s' % (
        ''.join('[c%d]' % i for i in range(len(clips))), len(clips), duration, duration, tone)
    ffmpeg(req, *inputs, '-filter_complex', graph, *target(req, 'mix'))
    out = wrap(req, 'mix')
    say(90, 'Messe den Mix ...')
    after = measure(req, out)
    return [out], 'Mix (%s, %d Clips)\n%s' % (o.get('preset', 'ohne Preset') if o.get('auto') else 'manuell', len(clips),
                                             describe(after)), after


def vocal(req, o):
    # Transposes by resampling and restores the length with atempo (1/2 .. 2 for +-12 semitones).
    shift = 2 ** (o.get('transpose', 0) / 12)
    say(20, 'Bearbeite die Gesangsspur ...')
    corrected = render(req, 'vocal_corrected', [req['input']], '%s,asetrate=%d,aresample=%d,atempo=%g,bass=g=%g' % (
        STEREO, round(RATE * shift), RATE, 1 / shift, 6 * o.get('fullness', 0)))
    say(60, 'Mische mit der Referenz ...')
    mixed = render(req, 'vocal_mix', [corrected, req['reference']],
                   '[1:a]%s,volume=%g[r];[0:a][r]amix=inputs=2:normalize=0:duration=longest' % (
                       STEREO, o.get('referenceMix', 0.5)))
    report = 'Vocal: transponiert um %g Halbtöne, Fülle %d %%, Referenz im Mix %d %%\nStimme: %s\nMix: %s' % (
        o.get('transpose', 0), round(o.get('fullness', 0) * 100), round(o.get('referenceMix', 0.5) * 100),
        describe(measure(req, corrected)), describe(measure(req, mixed)))
    return [corrected, mixed], report, None


def check(req, o):
    """startup-check, prepare-models and setup-*: this backend needs no packages or models, so only
    the given FFmpeg decides whether it is ready."""
    say(0, 'Prüfe Python und FFmpeg ...', True)
    try:
        version = subprocess.run([req['ffmpeg'], '-version'], capture_output=True, text=True) if req.get('ffmpeg') else None
    except OSError:
        version = None
    ready = version is not None and version.returncode == 0
    report = '%s (Stand-in-Backend): Python %s\nFFmpeg: %s\nPakete und Modelle: keine nötig' % (
        req['kind'], sys.version.split()[0], version.stdout.splitlines()[0] if ready else 'nicht startbar')
    return [], report, {'startup_ready': ready, 'ffmpeg_ready': ready, 'missing_packages': [], 'missing_models': []}


JOBS = {'master': master, 'repair': repair, 'stems': stems, 'analyze': analyze, 'mix': mix, 'vocal': vocal,
        'startup-check': check, 'prepare-models': check}


def main():
    with open(sys.argv[1], encoding='utf-8') as file:
        req = json.load(file)
    job = JOBS.get(req['kind']) or (check if req['kind'].startswith('setup-') else None)
    if job is None:
        raise RuntimeError('Unbekannter Auftrag: ' + req['kind'])
    files, report, measurements = job(req, req.get('options') or {})
    print(json.dumps({'files': files, 'report': report, 'measurements': measurements}), flush=True)


if __name__ == '__main__':
    try:
        main()
    except Exception as error:
        print(error, file=sys.stderr)
        sys.exit(1)
