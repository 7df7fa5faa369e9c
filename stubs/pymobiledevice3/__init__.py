"""Stand-in for the Python tool pymobiledevice3 and a connected iPhone.

It answers only the commands that the launcher runs (see __main__.py), from the phone's state in
the environment variable STUB_IPHONE: unset (plugged in, unlocked, Developer Mode on),
developer-mode-off, locked or unplugged.
"""
