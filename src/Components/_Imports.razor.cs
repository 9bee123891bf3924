namespace telmerix.Components;
