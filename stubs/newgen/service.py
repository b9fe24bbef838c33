# Stand-in for the outside head generator ("watcher") that HeadHunter2 talks to through files.
# Run from the game folder: python3 -m newgen.service [game folder]
# It polls hh2_requests/*.json and builds heads/<uid>.* from the donor packs already in heads/:
# the face donor's .skin/.png/.bin, the hair donor's hair files, a .cfg2 holding the skin tone and
# hair colour, and a .gen recording the choice. A request it cannot serve gets <uid>.err.
import json, os, sys, time

HAIR_FILES = ('_hair.skin', '_hair2.png', '_hair.bin', '_hair.png', '_hair_nrm.png')


class Refused(Exception):
    pass


def donors(heads, suffix):
    out = []
    for name in sorted(os.listdir(heads)):
        stem = name[:-len(suffix)] if name.endswith(suffix) else ''
        if stem.isdigit() and (suffix != '.skin' or os.path.exists(os.path.join(heads, stem + '.png'))):
            out.append(int(stem))
    return out


def copy(src, dst):
    with open(src, 'rb') as f:
        data = f.read()
    with open(dst, 'wb') as f:
        f.write(data)


def serve(root, req):
    heads = os.path.join(root, 'heads')
    uid = int(req['uid'])
    faces, hairs = donors(heads, '.skin'), donors(heads, '_hair.skin')
    if 'face' in req:  # a drawer edit names its donors
        face, hair = int(req['face']), int(req.get('hair_donor', -1))
        skin = int(req.get('skin', 10))
        if face not in faces:
            raise Refused('unknown face donor %d' % face)
        if hair > 0 and hair not in hairs:
            raise Refused('unknown hair donor %d' % hair)
    else:  # a profile request: pick donors from the player's look
        pool = [f for f in faces if f != uid] or faces
        if not pool:
            raise Refused('no donor heads in ' + heads)
        tone = str(req.get('skinTone', '10'))
        skin = int(tone) if tone.isdigit() else 10
        pick = sum((str(req.get('ethnicity', '')) + tone).encode())
        face = pool[pick % len(pool)]
        hair = hairs[pick % len(hairs)] if hairs else -1
    beard, eye = str(req.get('beard', '')), str(req.get('eye', ''))
    if beard and not os.path.exists(os.path.join(heads, 'bl_%s.bin' % beard)):
        raise Refused('unknown beard ' + beard)
    rgb = [float(req.get(k, d)) for k, d in (('hairR', 0.2), ('hairG', 0.145), ('hairB', 0.106))]

    out = lambda suffix: os.path.join(heads, '%d%s' % (uid, suffix))
    for suffix in ('.png', '.bin'):
        copy(os.path.join(heads, '%d%s' % (face, suffix)), out(suffix))
    for suffix in HAIR_FILES:
        src = os.path.join(heads, '%d%s' % (hair, suffix))
        if hair > 0 and os.path.exists(src):
            copy(src, out(suffix))
        elif os.path.exists(out(suffix)):
            os.remove(out(suffix))
    v = min(1.0, max(0.0, 1 - (skin - 10) * 0.05))
    with open(out('.cfg2'), 'w') as f:
        f.write('_BaseColor = %.3f,%.3f,%.3f\nhair_color = %.3f,%.3f,%.3f\n' % (v, v, v, *rgb))
    with open(out('.gen'), 'w') as f:
        f.write('face=%d\nhair_donor=%d\nskin=%d\nbeard=%s\neye=%s\nhairR=%.3f\nhairG=%.3f\nhairB=%.3f\n'
                % (face, hair, skin, beard, eye, *rgb))
    copy(os.path.join(heads, '%d.skin' % face), out('.skin.tmp'))
    os.replace(out('.skin.tmp'), out('.skin'))  # last: the plug-in waits for a newer .skin
    remember(root, uid, req, skin, rgb)
    return 'face=%d hair=%d skin=%d hair_color=%.3f,%.3f,%.3f' % (face, hair, skin, *rgb)


def remember(root, uid, req, skin, rgb):
    """Keeps hh2_appearance.json, the look of each player served, one entry per line."""
    path = os.path.join(root, 'hh2_appearance.json')
    rows = {}
    if os.path.exists(path):
        for line in open(path):
            line = line.strip().rstrip(',')
            if line.startswith('"'):
                rows[line.split('"')[1]] = line
    eth = str(req.get('ethnicity', rows.get(str(uid), '"eth":"?"').split('"eth":"')[-1].split('"')[0]))
    rows[str(uid)] = '"%d": {"eth":"%s","skin":"%d","hairR":%.3f,"hairG":%.3f,"hairB":%.3f,"hairA":1}' % (uid, eth, skin, *rgb)
    with open(path, 'w') as f:
        f.write('{\n' + ',\n'.join(rows.values()) + '\n}\n')


def poll(root):
    reqs = os.path.join(root, 'hh2_requests')
    if not os.path.isdir(reqs):
        return
    for name in sorted(os.listdir(reqs)):
        if not name.endswith('.json'):
            continue
        path, uid = os.path.join(reqs, name), name[:-5]
        try:
            with open(path) as f:
                req = json.load(f)
            print('newgen: uid=%s %s' % (uid, serve(root, req)), flush=True)
        except (Refused, ValueError, KeyError, OSError) as e:
            with open(os.path.join(reqs, uid + '.err'), 'w') as f:
                f.write('%s\n' % e)
            print('newgen: uid=%s REFUSED: %s' % (uid, e), flush=True)
        os.remove(path)


def main():
    root = os.path.abspath(sys.argv[1] if len(sys.argv) > 1 else '.')
    print('newgen: watching ' + os.path.join(root, 'hh2_requests'), flush=True)
    while True:
        poll(root)
        time.sleep(0.5)


if __name__ == '__main__':
    main()
