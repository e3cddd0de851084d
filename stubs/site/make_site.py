#!/usr/bin/env python3
"""Stand-in for the launcher's update site: lays out a folder with a manifest and all it
names, which works as a local manifest location (OUT/manifest.json) and served over HTTP
(python3 -m http.server --bind 127.0.0.1 8000 -d OUT, then http://127.0.0.1:8000/manifest.json).

  make_site.py OUT [--launcher EXE VERSION]

The build packages hold the game stand-in (stubs/game, compiled here with Mono's mcs) and
a few data files; sizes and SHA-256 are taken from the files. --launcher offers EXE as the
launcher release VERSION, for the launcher's own update."""
import argparse
import hashlib
import json
import os
import shutil
import subprocess
import sys
import zipfile

sys.path.insert(0, os.path.dirname(os.path.abspath(__file__)))
from pictures import png  # noqa: E402

HERE = os.path.dirname(os.path.abspath(__file__))


def sha256(path):
    with open(path, 'rb') as f:
        return hashlib.sha256(f.read()).hexdigest()


def entry(out, relative, **more):
    """A download's address (relative to the manifest), size and checksum."""
    path = os.path.join(out, relative)
    return dict(Download=relative, Size=os.path.getsize(path), Sha256=sha256(path), **more)


def write_zip(path, files):
    with zipfile.ZipFile(path, 'w', zipfile.ZIP_DEFLATED) as z:
        for name, data in files.items():
            z.writestr(name, data)


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument('out')
    parser.add_argument('--launcher', nargs=2, metavar=('EXE', 'VERSION'))
    args = parser.parse_args()
    out = os.path.abspath(args.out)
    for folder in ('builds', 'screenshots', 'skins'):
        os.makedirs(os.path.join(out, folder), exist_ok=True)

    game = os.path.join(out, 'builds', 'lazer-setup.exe')
    subprocess.run(['mcs', '-nologo', '-out:' + game, os.path.join(HERE, '..', 'game', 'Game.cs')], check=True)
    with open(game, 'rb') as f:
        game_bytes = f.read()

    def package(name, version, note):
        write_zip(os.path.join(out, 'builds', name), {
            'osu!.exe': game_bytes,
            'readme.txt': note + '\n',
            'Data/r/hit.wav': b'RIFF\0\0\0\0WAVE',
        })
        return entry(out, 'builds/' + name, Version=version)

    for name, top, bottom in (('b20140323', (60, 90, 170), (200, 80, 150)), ('b20130715', (40, 140, 110), (230, 200, 90))):
        with open(os.path.join(out, 'screenshots', name + '.png'), 'wb') as f:
            f.write(png(480, 270, top, bottom))

    manifest = {
        'Categories': [
            {'Name': 'Stable', 'Builds': [
                {'Id': 'b20140323', 'Name': 'b20140323', 'ReleasedText': 'released 23 March 2014',
                 'Description': 'The spring 2014 build: skins by name, 240 fps and the new options screen. '
                                'Its fallback version runs on older graphics cards.',
                 'Screenshot': 'screenshots/b20140323.png',
                 'Page': 'https://archive.example/b20140323', 'PageText': 'view on osekai archive',
                 'Package': package('b20140323.zip', 3, 'b20140323'),
                 'Fallback': package('b20140323-fallback.zip', 3, 'b20140323 fallback')},
                {'Id': 'b20130715', 'Name': 'b20130715', 'ReleasedText': 'released 15 July 2013',
                 'Description': 'A summer 2013 build, from before the screen modes: fullscreen is on or off.',
                 'Screenshot': 'screenshots/b20130715.png',
                 'Page': 'https://archive.example/b20130715', 'PageText': 'view on osekai archive',
                 'Package': package('b20130715.zip', 1, 'b20130715')},
            ]},
            {'Name': 'Coming', 'Builds': [
                {'Id': 'b20150101', 'Name': 'b20150101', 'ReleasedText': 'not out yet',
                 'Description': 'Listed before its download is ready.', 'PageText': 'view on osekai archive',
                 'Package': {'Version': 1}},
            ]},
            {'Name': 'Lazer', 'Builds': [
                {'Id': 'lazer', 'Name': 'Reprise Lazer', 'ReleasedText': 'keeps itself up to date',
                 'Description': 'Installed by its own setup, which also updates it.',
                 'Page': 'https://archive.example/lazer', 'PageText': 'view on github',
                 'InstallsItself': True, 'Executable': '%LOCALAPPDATA%/reprise-lazer/osu!.exe',
                 'Package': entry(out, 'builds/lazer-setup.exe', Version=1)},
            ]},
        ],
        'Changelog': 'changelog.json',
        'Skins': 'skins.json',
    }

    skins = []
    for skin_id, name, author, description, colours, with_preview_hash in (
            ('minimal-dark', 'Minimal Dark', 'kite', 'Flat, dark and quiet: nothing on screen but the notes.',
             ((30, 30, 40), (70, 70, 90)), True),
            ('classic-blue', 'Classic Blue', 'marlo', 'The old look in blue, with big hit circles.',
             ((40, 90, 200), (120, 180, 240)), False)):
        write_zip(os.path.join(out, 'skins', skin_id + '.osk'), {
            'skin.ini': '[General]\nName: %s\nAuthor: %s\n' % (name, author),
            'hitcircle.png': png(64, 64, colours[0], colours[1]),
        })
        with open(os.path.join(out, 'skins', skin_id + '.png'), 'wb') as f:
            f.write(png(400, 225, colours[0], colours[1], (240, 240, 240)))
        skin = entry(out, 'skins/%s.osk' % skin_id, Id=skin_id, Name=name, Author=author,
                     Description=description, Preview='skins/%s.png' % skin_id)
        if with_preview_hash:
            skin['PreviewSha256'] = sha256(os.path.join(out, 'skins', skin_id + '.png'))
        skins.append(skin)
    with open(os.path.join(out, 'skins.json'), 'w') as f:
        json.dump(skins, f, indent=1)

    shutil.copy(os.path.join(HERE, 'changelog.json'), out)

    if args.launcher:
        os.makedirs(os.path.join(out, 'launcher'), exist_ok=True)
        shutil.copy(args.launcher[0], os.path.join(out, 'launcher', 'Reprise.Launcher.exe'))
        manifest['Launcher'] = entry(out, 'launcher/Reprise.Launcher.exe', Version=args.launcher[1],
                                     Notes='This launcher %s: the stand-in site offered it.' % args.launcher[1])

    with open(os.path.join(out, 'manifest.json'), 'w') as f:
        json.dump(manifest, f, indent=1)
    print(os.path.join(out, 'manifest.json'))


if __name__ == '__main__':
    main()
