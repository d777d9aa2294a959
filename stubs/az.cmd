#!/bin/sh
# Stand-in for the Azure CLI's az.cmd, which the installer looks up with `which az.cmd`: runs az beside it.
exec "$(dirname "$0")/az" "$@"
